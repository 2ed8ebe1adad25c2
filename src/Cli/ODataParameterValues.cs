/*
 * Shared helpers for the operation completers: boolean and enum value items, overload lookup
 * filtered by argument names, receiver binding for a segment, collection element types, and shapes
 * that honour a declared derived type.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.Json;
using System.Linq;

namespace BraneNia.Cli;

internal static class ODataParameterValues
{
    /// <summary>
    /// Values are URI literals, or JSON strings when json is set. An item is dropped once the limit
    /// is reached, when its filter text does not start with the prefix, or when another type
    /// already produced the same edit.
    /// </summary>
    public static QueryCompletion[] Complete(
        DataverseODataSchema schema,
        IEnumerable<string> types,
        string prefix,
        UrlSpan replacement,
        bool json)
    {
        var items = new List<QueryCompletion>();
        var edits = new HashSet<string>(StringComparer.Ordinal);

        void Add(string name, string edit, string filter, string type)
        {
            if (items.Count is ODataCompletionContext.Limit || !filter.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !edits.Add(edit))
                return;
            items.Add(new(name, type, replacement, edit, FilterText: filter, Kind: CompletionItemKind.Value));
        }

        foreach (var type in types.Distinct(StringComparer.Ordinal))
        {
            if (type == "Edm.Boolean")
            {
                Add("true", "true", "true", type);
                Add("false", "false", "false", type);
            }
            else if (schema.GetEnum(type) is { } enumType)
            {
                var prefixed = enumType.Members.Any(member => member.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                var qualifierEnd = json ? -1 : prefix.IndexOf('\'');
                var qualifier = qualifierEnd > 0 && schema.FindEnum(prefix.AsSpan(0, qualifierEnd)) == enumType
                    ? prefix[..qualifierEnd] : null;
                foreach (var member in enumType.Members)
                {
                    var edit = json ? JsonSerializer.Serialize(member, ODataLanguageServer.ProtocolJson.Default.String) : type + "'" + member + "'";
                    // The filter follows what was typed: the bare member when some member starts
                    // with the prefix, the qualified form when the prefix already names this enum,
                    // the quoted member after a leading quote, and the full edit otherwise. For
                    // member Red of type Ns.Color and prefix 'R, the filter is 'Red' and the edit
                    // Ns.Color'Red'.
                    var filter = prefixed ? member : qualifier is not null ? qualifier + "'" + member + "'" : qualifierEnd is 0 ? "'" + member + "'" : edit;
                    Add(member, edit, filter, type);
                    if (items.Count is ODataCompletionContext.Limit)
                        break;
                }
            }
            if (items.Count is ODataCompletionContext.Limit)
                break;
        }
        return [.. items];
    }

    public static IEnumerable<DataverseODataSchema.Operation> Signatures(DataverseODataSchema schema, string name, DataverseODataSchema.Resource? receiver, bool function)
    {
        return schema.GetOperations(Uri.UnescapeDataString(name), receiver is null)
            .Where(operation => operation.IsFunction == function && schema.MatchesReceiver(operation, receiver));
    }

    public static bool AcceptsNames(DataverseODataSchema.Operation operation, IEnumerable<string> names)
    {
        // Names are compared ordinally; an empty list is accepted by every operation.
        return names.All(name => Array.Exists(operation.Parameters, parameter => parameter.Name == name));
    }

    public static bool TryReceiver(
        DataverseODataSchema schema,
        ODataUrlSyntax syntax,
        string text,
        int rootIndex,
        int segmentIndex,
        out DataverseODataSchema.Resource? receiver)
    {
        receiver = null;
        // A segment other than the root succeeds only when the path up to it binds without error
        // to a resource.
        return segmentIndex == rootIndex
        || new ODataSchemaBinding(schema, text).BindPath(syntax, rootIndex, segmentIndex, out receiver) is null
        && receiver.HasValue;
    }

    public static bool TryCollectionElement(string type, out string element)
    {
        const string Prefix = "Collection(";
        // For example, Collection(Edm.String) gives Edm.String; any other text gives false and an
        // empty element.
        if (!type.StartsWith(Prefix, StringComparison.Ordinal) || !type.EndsWith(')'))
        {
            element = "";
            return false;
        }
        var slice = type[Prefix.Length..^1];
        element = slice;
        return true;
    }

    public static DataverseODataSchema.EntityShape? ResolveShape(DataverseODataSchema schema, string type, string? declaredType)
    {
        // The declared type, with any leading # removed, is used only when the schema knows it and
        // it is assignable to the expected type.
        if (declaredType is not null
            && schema.TryGetShape(declaredType.TrimStart('#').AsSpan(), out var declared)
            && declared is not null
            && schema.IsAssignableTo(declared.Name, type))
            return declared;
        return schema.GetShape(type);
    }
}

internal readonly record struct QueryCompletion(
    string Name,
    string Detail,
    UrlSpan Replacement,
    string NewText,
    string? Symbol = null,
    int? Kind = null,
    string? FilterText = null,
    string? SnippetText = null,
    bool AllowCommitCharacters = true
);
