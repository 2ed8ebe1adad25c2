/*
 * Parses Dataverse EntityDefinitions metadata into a map from entity set name to its alternate key
 * groups, each group being the array of attribute logical names that together form one key.
 * ReadAsync builds that map along with a set of entity sets whose key list could not be read in
 * full. Callers use GetGroups for a best-effort list, or TryGetCompleteGroups when a missing group
 * would matter. WireName translates a key attribute's logical name into the column name that
 * appears in OData rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.Cli;

/// <summary>
/// Allow-list of active Dataverse alternate keys read from EntityDefinitions metadata.
/// </summary>
internal sealed class DataverseAlternateKeys
{
    /// <summary>Expands every table in one metadata response.</summary>
    public const string MetadataQuery =
        "EntityDefinitions?$select=EntitySetName&$expand=Keys($select=KeyAttributes,EntityKeyIndexStatus)";

    /// <summary>
    /// When ReadAsync builds this map, names compare ordinally and case-sensitively; a direct
    /// constructor caller supplies its own comparer.
    /// </summary>
    private readonly Dictionary<string, string[][]> _byEntitySet;
    /// <summary>
    /// Entity sets listed here had at least one unreadable key left out of their groups; null means
    /// no set is marked.
    /// </summary>
    private readonly HashSet<string>? _incomplete;
    public DataverseAlternateKeys(
        Dictionary<string, string[][]> byEntitySet,
        HashSet<string>? incomplete = null)
    {
        _byEntitySet = byEntitySet;
        _incomplete = incomplete;
    }

    /// <summary>
    /// Returns an empty array for an unknown set, so a caller cannot tell an unknown set from a
    /// keyless one; TryGetCompleteGroups makes that distinction.
    /// </summary>
    public string[][] GetGroups(string entitySet)
        => _byEntitySet.GetValueOrDefault(entitySet) ?? [];

    /// <summary>
    /// Returns false both when the set is absent and when it is marked incomplete; in the second
    /// case groups still receives the stored array.
    /// </summary>
    public bool TryGetCompleteGroups(string entitySet, out string[][] groups)
        => _byEntitySet.TryGetValue(entitySet, out groups!) && _incomplete?.Contains(entitySet) != true;

    /// <summary>A Uuid key's physical attribute is its lookup companion; Metadata attribute IDs do not match rows.</summary>
    public static string WireName(DataverseODataSchema.EntityShape shape, string logicalName)
    {
        // Looks for a Guid column named underscore + logical name + _value, so parentcustomerid
        // maps to _parentcustomerid_value. The length check (1 + 6 extra characters) rejects other
        // names before the slice compare.
        foreach (var column in shape.Columns)
        {
            ReadOnlySpan<char> name = column.Name;
            if (column.Type == "Edm.Guid"
                && name.Length == logicalName.Length + 7
                && name[0] == '_'
                && name.EndsWith("_value".AsSpan(), StringComparison.Ordinal)
                && name[1..^6].SequenceEqual(logicalName.AsSpan()))
            {
                return column.Name;
            }
        }

        // With no matching lookup column, the attribute is taken to appear under its logical name.
        return logicalName;
    }

    public static async Task<DataverseAlternateKeys> ReadAsync(Stream stream, CancellationToken token)
    {
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
        // Only the top-level shape is enforced strictly; malformed entries further down are
        // skipped or marked incomplete.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("value", out var value)
            || value.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Dataverse alternate key metadata must contain a table list.");
        }

        var sets = new Dictionary<string, string[][]>(StringComparer.Ordinal);
        var incomplete = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in value.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            // Tables without a string set name or a Keys array are dropped entirely, so they end
            // up in neither the map nor the incomplete set.
            if (table.ValueKind != JsonValueKind.Object
                || !table.TryGetProperty("EntitySetName", out var setName)
                || setName.ValueKind != JsonValueKind.String
                || !table.TryGetProperty("Keys", out var keys)
                || keys.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var groups = new List<string[]>();
            // A success response must inspect every Keys element. An unreadable group might be the only active group.
            var complete = true;
            // A key is examined when it is not an object, has no status, or is Active; keys with
            // any other status are ignored and do not affect completeness.
            foreach (var key in keys.EnumerateArray())
                if (key.ValueKind != JsonValueKind.Object
                    || !key.TryGetProperty("EntityKeyIndexStatus", out var status)
                    || IsActive(status))
            {
                // A key that yields no usable attribute list marks the table incomplete instead of
                // silently disappearing.
                if (key.ValueKind != JsonValueKind.Object
                    || !key.TryGetProperty("KeyAttributes", out var attributes)
                    || attributes.ValueKind != JsonValueKind.Array
                    || attributes.GetArrayLength() == 0)
                {
                    complete = false;
                    continue;
                }

                var names = new List<string>(attributes.GetArrayLength());
                // Only non-empty strings are kept.
                foreach (var attribute in attributes.EnumerateArray())
                    if (attribute.ValueKind == JsonValueKind.String
                        && attribute.GetString() is { Length: > 0 } attributeName)
                {
                    names.Add(attributeName);
                }

                // A partial group would make a key look narrower than it is, so a group with any
                // rejected attribute is dropped and the table is marked incomplete.
                if (names.Count == attributes.GetArrayLength()) groups.Add(names.ToArray());
                else complete = false;
            }

            var entitySet = setName.GetString()!;
            // A repeated set name replaces the groups stored earlier.
            sets[entitySet] = groups.ToArray();
            if (!complete) incomplete.Add(entitySet);
        }

        return new DataverseAlternateKeys(sets, incomplete);
    }

    /// <summary>
    /// Requires an exact, case-sensitive Active string; any other JSON kind or spelling counts as
    /// inactive.
    /// </summary>
    private static bool IsActive(JsonElement status)
        => status.ValueKind == JsonValueKind.String && status.ValueEquals("Active");
}
