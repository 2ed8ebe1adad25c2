/*
 * Models Dataverse choice columns and offers their option values as completions.
 * DataverseChoiceColumn turns an OData type name and property name into a table/column pair and
 * the metadata URL path for that attribute. DataverseChoiceOptions reads that attribute's
 * metadata: ReadMetadataTypeAsync maps AttributeType to a derived metadata type name, and
 * ReadAsync collects numeric values and labels from the local and global option sets. Complete
 * then filters those options by a typed prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.Cli;

/// <summary>Immutable table/column identity for one Dataverse Choice field.</summary>
internal readonly record struct DataverseChoiceColumn(string Table, string Column)
{
    public static DataverseChoiceColumn? FromWireName(string type, string name)
    {
        // Type names outside this namespace yield null.
        const string prefix = "Microsoft.Dynamics.CRM.";
        if (!type.StartsWith(prefix, StringComparison.Ordinal)) return null;
        // Lookup-style names such as _statuscode_value become statuscode; the length check
        // requires at least one character between the leading underscore and _value.
        if (name.StartsWith('_') && name.EndsWith("_value", StringComparison.Ordinal) && name.Length > 7)
            name = name[1..^6];
        return new DataverseChoiceColumn(type[prefix.Length..], name);
    }

    /// <summary>
    /// For table account and column statecode this gives
    /// EntityDefinitions(LogicalName='account')/Attributes(LogicalName='statecode').
    /// </summary>
    public string MetadataPath
        => $"EntityDefinitions(LogicalName='{Escape(Table)}')/Attributes(LogicalName='{Escape(Column)}')";

    /// <summary>
    /// Quotes are doubled so the OData string literal stays intact, then the result is
    /// percent-encoded for the URL path.
    /// </summary>
    private static string Escape(string identifier)
        => Uri.EscapeDataString(identifier.Replace("'", "''", StringComparison.Ordinal));
}

/// <summary>
/// Enumerated choice values read from one Dataverse metadata document.
/// </summary>
internal sealed partial class DataverseChoiceOptions
{
    private readonly Option[] options;

    private DataverseChoiceOptions(Option[] options) => this.options = options;

    public QueryCompletion[] Complete(ReadOnlySpan<char> prefix, UrlSpan replacement)
    {
        var values = new List<QueryCompletion>();
        foreach (var option in options)
        {
            // Numbers match by case-sensitive prefix and labels by case-insensitive prefix; an
            // empty prefix matches every option.
            var numberMatch = option.Number.AsSpan().StartsWith(prefix, StringComparison.Ordinal);
            if (!numberMatch && !option.Label.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The final argument is the number only when a non-empty prefix matched the number,
            // otherwise the label.
            values.Add(new QueryCompletion(
                option.Label,
                option.Number,
                replacement,
                option.Number,
                "number",
                CompletionItemKind.EnumMember,
                numberMatch && !prefix.IsEmpty ? option.Number : option.Label));
            // Stops at the shared completion limit, so options later in the array are not offered.
            if (values.Count == ODataCompletionContext.Limit) break;
        }
        return values.ToArray();
    }

    /// <summary>Dataverse exposes three distinct choice metadata kinds behind AttributeType='Picklist'.</summary>
    public static async Task<string?> ReadMetadataTypeAsync(Stream stream, CancellationToken token)
    {
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
        // A missing or non-string AttributeType, or any other value, gives null.
        return StringProperty(document.RootElement, "AttributeType") switch
        {
            "Picklist" => "PicklistAttributeMetadata",
            "State" => "StateAttributeMetadata",
            "Status" => "StatusAttributeMetadata",
            _ => null,
        };
    }

    public static async Task<DataverseChoiceOptions> ReadAsync(Stream stream, CancellationToken token)
    {
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
        var root = document.RootElement;
        // Keyed by value so an option found in both sets is kept once; TryAdd keeps the first, so
        // OptionSet entries win over GlobalOptionSet ones.
        var values = new Dictionary<int, Option>();
        ReadSet(Property(root, "OptionSet"), values, token);
        ReadSet(Property(root, "GlobalOptionSet"), values, token);
        // Returns the shared Empty instance when neither set produced a value.
        return values.Count == 0 ? Empty : new DataverseChoiceOptions(values.Values.ToArray());
    }

    /// <summary>
    /// Prefers the user's localized label. If that is missing or empty, falls back to the first
    /// LocalizedLabels entry, and otherwise returns what the first lookup gave (null or empty).
    /// </summary>
    internal static string? ReadLabel(JsonElement labels)
    {
        var label = StringProperty(Property(labels, "UserLocalizedLabel"), "Label");
        if (!string.IsNullOrEmpty(label)) return label;
        var localized = Property(labels, "LocalizedLabels");
        return localized.ValueKind == JsonValueKind.Array && localized.GetArrayLength() > 0
            ? StringProperty(localized[0], "Label")
            : label;
    }

    /// <summary>
    /// Returns the default element, whose ValueKind is Undefined, when the input is not an object
    /// or lacks the property, so lookups can be chained without checks.
    /// </summary>
    private static JsonElement Property(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
                ? value
                : default;

    private static string? StringProperty(JsonElement element, string name)
    {
        var value = Property(element, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static void ReadSet(JsonElement set, Dictionary<int, Option> values, CancellationToken token)
    {
        var options = Property(set, "Options");
        // A set without an Options array contributes nothing.
        if (options.ValueKind != JsonValueKind.Array) return;
        foreach (var item in options.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            var valueElement = Property(item, "Value");
            // Values that are not JSON numbers or do not fit in Int32, such as 1.5, are skipped.
            if (valueElement.ValueKind != JsonValueKind.Number || !valueElement.TryGetInt32(out var value))
                continue;
            var label = ReadLabel(Property(item, "Label"));
            // Invariant culture keeps the text independent of the current culture.
            var number = value.ToString(CultureInfo.InvariantCulture);
            // An option with no label shows its number as the label.
            values.TryAdd(value, new Option(string.IsNullOrEmpty(label) ? number : label, number));
        }
    }

    /// <summary>
    /// Shared instance with no options; Complete on it always returns an empty array.
    /// </summary>
    public static DataverseChoiceOptions Empty { get; } = new([]);

    /// <summary>
    /// Number holds the invariant decimal text of the option value.
    /// </summary>
    private sealed record Option(string Label, string Number);
}
