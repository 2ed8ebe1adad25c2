/*
 * Parses a Dataverse column metadata JSON response into an immutable record. ReadAsync parses the
 * whole stream, rejects a non-object root, then fills each field through helpers that yield null
 * when a property is absent or has the wrong JSON kind. Select names the same seven properties
 * that ReadAsync reads.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.Cli;

/// <summary>
/// Holds the subset of Dataverse attribute metadata that is read from a column metadata response.
/// </summary>
internal sealed record DataverseColumnDetails(
    string DisplayName,
    string Description,
    string SchemaName = null,
    string AttributeType = null,
    string RequiredLevel = null,
    bool? ValidForCreate = null,
    bool? ValidForUpdate = null)
{
    /// <summary>Common select query for column metadata evaluation.</summary>
    public const string Select = "?$select=DisplayName,Description,SchemaName,AttributeType,RequiredLevel,IsValidForCreate,IsValidForUpdate";

    /// <summary>Evaluates the stream-based HTTP metadata response into an immutable object.</summary>
    public static async Task<DataverseColumnDetails> ReadAsync(Stream stream, CancellationToken token)
    {
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
        // TryGetProperty throws InvalidOperationException on non-object elements, so arrays or
        // scalars are turned into a JsonException here instead.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Dataverse column metadata must be an object.");
        }
        JsonElement root = document.RootElement;
        // RequiredLevel is a nested object whose Value string is taken, so
        // {"RequiredLevel":{"Value":"None"}} gives "None", and a bare string gives null.
        string requiredLevel = root.TryGetProperty("RequiredLevel", out JsonElement property) ? GetString(property, "Value") : null;
        // Arguments are positional and must follow the record's parameter order; the local
        // functions below can be called before their declaration.
        return new(
            GetLabel("DisplayName"),
            GetLabel("Description"),
            GetString(root, "SchemaName"),
            GetString(root, "AttributeType"),
            requiredLevel,
            GetBool("IsValidForCreate"),
            GetBool("IsValidForUpdate"));

        // A present label property is passed to ReadLabel whatever its JSON kind.
        string GetLabel(string property) => root.TryGetProperty(property, out JsonElement value)
            ? DataverseChoiceOptions.ReadLabel(value)
            : null;

        // Only JSON true or false count, so "true" as a string or null yields null, keeping
        // unknown distinct from false.
        bool? GetBool(string property) => root.TryGetProperty(property, out JsonElement value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
    }

    /// <summary>Reads a string property from an optional metadata object.</summary>
    internal static string GetString(JsonElement element, string property)
        => element.ValueKind is JsonValueKind.Object
            && element.TryGetProperty(property, out JsonElement value)
            && value.ValueKind is JsonValueKind.String
            ? value.GetString()
            : null;
}
