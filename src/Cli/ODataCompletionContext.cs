/*
 * Builds the suggestion items for a completion context found in an OData request URL. GetItems
 * picks one source in priority order: filter, order-by, operation, key arguments, then the entity
 * set's columns or navigation properties, and finally root-level entity sets and operations when
 * no entity set is known. The text typed so far, from Replacement.Start to the caret, filters
 * names case-insensitively, and each item built here replaces the Replacement span.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraneNia.Cli;

readonly record struct ODataCompletionContext(
    UrlSpan Replacement,
    string? EntitySet,
    bool Expand = false,
    ODataPathSegment[]? Expansion = null,
    ODataArgumentCompletion? Key = null,
    ODataOperationCompletion? Operation = null,
    bool HasArguments = false,
    ODataFilterCompletion? Filter = null,
    ODataOrderByCompletion? OrderBy = null,
    ODataProjectionItem[]? SelectedColumns = null)
{
    /// <summary>
    /// Caps the column, navigation and root listings, and sizes the stack buffer in GetColumnItems.
    /// </summary>
    public const int Limit = 100;

    public QueryCompletion[] GetItems(DataverseODataSchema schema, string target, int offset, DataverseAlternateKeys? alternateKeys = null, string method = "GET")
    {
        // offset must not be before Replacement.Start, or the slice throws; an empty replacement
        // at the caret gives an empty prefix that matches every name.
        var prefix = target.AsSpan(Replacement.Start, offset - Replacement.Start);

        if (Filter is { } filter)
            return filter.GetItems(schema, target, offset);

        if (OrderBy is { } ordered)
            return ordered.GetItems(schema, target, prefix, Replacement);

        if (Operation is { } scope)
            return scope.GetItems(schema, target, prefix, Replacement, method);

        if (Key is { } key && EntitySet is not null)
        {
            if (schema.GetKeyShape(EntitySet) is { } keyShape)
                return key.GetKeyItems(keyShape, alternateKeys?.GetGroups(EntitySet) ?? [], prefix);

            // Without a known key shape, parameter completion is used instead, and only for GET.
            return !ODataOperationCompletion.IsGet(method) ? [] :
                ODataOperationCompletion.GetParameters(schema, EntitySet, null, key, prefix);
        }

        if (EntitySet is not null)
        {
            if (!schema.TryGetResource(EntitySet, out var resource))
                return [];

            ODataSchemaBinding? binding = null;
            var boundType = (DataverseODataSchema.Resource?)resource;
            // Inside nested $expand options the entity set is walked along the expansion path,
            // which can change boundType; any non-null result from BindSegments ends completion
            // with no items.
            if (Expansion is { Length: > 0 } expansion)
            {
                binding = new ODataSchemaBinding(schema, target);
                if (binding.Value.BindSegments(expansion, 0, expansion.Length, ref boundType) is not null)
                    return [];
            }

            if (boundType is not { } boundResource ||
                schema.GetShape(boundResource.Type) is not { } shape)
                return [];

            if (!Expand)
            {
                HashSet<string>? used = null;
                // Columns already listed elsewhere in the same $select are hidden. The item under
                // the caret is skipped by comparing its span with Replacement, and names are
                // unescaped so that percent-encoded entries still match. A one-item list has
                // nothing else to exclude.
                if (SelectedColumns is { Length: > 1 } selected)
                {
                    foreach (var item in selected)
                    {
                        if (item.Group is null &&
                            item.Path is [{ Name: var name }] &&
                            name != Replacement)
                        {
                            used ??= new(StringComparer.OrdinalIgnoreCase);
                            used.Add(Uri.UnescapeDataString(name.Slice(target).ToString()));
                        }
                    }
                }
                return GetColumnItems(shape.Columns, prefix, Replacement, used);
            }

            var items = new List<QueryCompletion>();
            foreach (var navigation in shape.NavigationProperties)
            {
                if (!navigation.Name.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Collection-valued navigation properties show their target type wrapped as
                // Collection(...).
                var detail = navigation.IsCollection
                    ? "Collection(" + navigation.TargetType + ")"
                    : navigation.TargetType;
                items.Add(new(navigation.Name, detail, Replacement, navigation.Name, "navigation", null, null, null, true));

                if (items.Count == Limit)
                    break;
            }
            return [.. items];
        }

        var result = new List<QueryCompletion>();
        var operations = ODataOperationCompletion.GetNames(schema, null, prefix, Replacement, method, HasArguments);
        // Operations keep up to 20 of the Limit slots. With 35 operation names, entity sets stop
        // at 80; if only 10 sets match, all 35 operations still fit. With 5 operations, sets may
        // take 95.
        var entityLimit = Limit - Math.Min(20, operations.Length);
        foreach (var name in schema.EntitySets)
        {
            if (name.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                result.Add(new(name, "Dataverse entity set", Replacement, name, "table", null, null, null, true));

            if (result.Count == entityLimit)
                break;
        }
        result.AddRange(operations.Take(Limit - result.Count));
        return [.. result];
    }
    /// <summary>
    /// Works in two passes: the first records the indices of up to Limit matching, unused columns
    /// in column order, and the second builds an array of exactly that size. The comparer of the
    /// used set decides what counts as already used.
    /// </summary>
    public static QueryCompletion[] GetColumnItems(DataverseODataSchema.Column[] columns, ReadOnlySpan<char> prefix, UrlSpan replacement, HashSet<string>? used = null)
    {
        Span<int> matches = stackalloc int[Limit];
        var total = 0;

        for (var i = 0; i < columns.Length && total < matches.Length; i++)
        {
            if (columns[i].Name.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                used?.Contains(columns[i].Name) != true)
                matches[total++] = i;
        }

        if (total == 0)
            return [];

        var result = new QueryCompletion[total];
        for (var r = 0; r < total; r++)
        {
            var column = columns[matches[r]];
            result[r] = new(
                column.Name,
                column.Type,
                replacement,
                column.Name,
                GetColumnSymbol(column),
                null,
                null,
                null,
                true);
        }
        return result;
    }
    static string GetColumnSymbol(DataverseODataSchema.Column column)
    {
        switch (column.Type)
        {
            case "Edm.String":
                return "text";

            case "Edm.Boolean":
                return "boolean";

            case "Edm.Date":
            case "Edm.DateTimeOffset":
            case "Edm.TimeOfDay":
                return "dateTime";

            case "Edm.Double":
            case "Edm.Single":
            case "Edm.Decimal":
            case "Edm.Byte":
            case "Edm.SByte":
            case "Edm.Int16":
            case "Edm.Int32":
            case "Edm.Int64":
                return "number";

            // A Guid column named like _name_value, longer than "_value" itself, is shown as a
            // lookup; a bare "_value" or any other Guid falls through to "column".
            case "Edm.Guid" when
                column.Name.Length > "_value".Length &&
                column.Name[0] is '_' && column.Name.EndsWith("_value", StringComparison.Ordinal):
                return "lookup";
        }
        return "column";
    }
}
