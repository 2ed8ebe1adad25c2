/*
 * Fetches one Dataverse table's definition from the Web API EntityDefinitions endpoint and maps it
 * into an ExplorerTableMetadata of columns, relationships and keys. ReadAsync checks the table
 * name, sends the GET through the given BackendConnections for the profile, and deserializes the
 * body into the nested records at the end of the class using the DataverseMetadataJson context. It
 * then converts those records into Explorer types with the LabelText and ToRelation helpers.
 * Absent collections become empty arrays, and absent labels fall back to names or fixed words, so
 * sparse metadata still produces a result.
 */
namespace BraneNia.Cli;

using System.Net.Http;
using System.Text.Json;
using BraneNia.Connections;
using BraneNia.Environments;

internal static class ExplorerTableMetadataReader
{
    /// <summary>
    /// Each expanded collection limits its fields with $select, and the records below declare these
    /// same field names.
    /// </summary>
    private const string Expansion =
        "Attributes($select=LogicalName,SchemaName,AttributeType,AttributeTypeName,DisplayName,Description,IsPrimaryId,IsPrimaryName,IsCustomAttribute,ModifiedOn)," +
        "ManyToOneRelationships($select=SchemaName,ReferencedEntity,ReferencedAttribute,ReferencingEntity,ReferencingAttribute)," +
        "OneToManyRelationships($select=SchemaName,ReferencedEntity,ReferencedAttribute,ReferencingEntity,ReferencingAttribute)," +
        "ManyToManyRelationships($select=SchemaName,Entity1LogicalName,Entity2LogicalName,IntersectEntityName,Entity1IntersectAttribute,Entity2IntersectAttribute)," +
        "Keys($select=LogicalName,SchemaName,EntityLogicalName,KeyAttributes)";

    public static async Task<ExplorerTableMetadata> ReadAsync(BackendConnections connections, EnvironmentProfile profile, string table, CancellationToken token)
    {
        // Only ASCII letters, digits and underscores pass, so the name can sit inside the quoted
        // key in the URL. For example, "account" passes and "acc'ount" throws; an empty string
        // also passes, because Any is false on no characters.
        if (table.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_')) throw new ConnectionConfigurationException("Expected a Dataverse table logical name.");
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri($"/api/data/v9.2/EntityDefinitions(LogicalName='{table}')?$select=LogicalName,DisplayName,Description,TableType,PrimaryIdAttribute&$expand={Expansion}", UriKind.Relative));
        using var response = await connections.SendAsync(profile, request, token).ConfigureAwait(false);
        // A failed call reports its numeric status, for example "(HTTP 404)" when the table does
        // not exist.
        if (!response.IsSuccessStatusCode) throw new ConnectionException($"Dataverse could not load metadata for table '{table}' (HTTP {(int)response.StatusCode}).");
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        TableMetadata metadata;
        // A JSON literal null deserializes to null; turning it into a JsonException sends it
        // through the same catch as malformed JSON.
        try { metadata = await JsonSerializer.DeserializeAsync(stream, DataverseMetadataJson.Default.TableMetadata, token).ConfigureAwait(false) ?? throw new JsonException(); }
        catch (JsonException) { throw new ConnectionException($"Dataverse returned invalid metadata for table '{table}'."); }
        token.ThrowIfCancellationRequested();
        // The display name is the label text if it is not blank, else the logical name, else
        // "Column". The type prefers AttributeTypeName.Value, then AttributeType, then "Boolean".
        // Columns are ordered by display name, ignoring case.
        var columns = (metadata.Attributes ?? Array.Empty<Column>())
            .Select(column => new ExplorerColumn(column.LogicalName, column.SchemaName, LabelText(column.DisplayName) is var display && !string.IsNullOrWhiteSpace(display) ? display : column.LogicalName ?? "Column", LabelText(column.Description), column.AttributeTypeName?.Value ?? column.AttributeType ?? "Boolean", column.IsPrimaryId, column.IsPrimaryName, column.IsCustomAttribute, column.ModifiedOn))
            .OrderBy(column => column.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
        // All three relationship kinds go into one array, ordered by the enum value of Kind and
        // then by schema name ignoring case, with a null schema name treated as "". Many-to-many
        // entries pass null for both attribute slots and name their intersect attributes
        // explicitly.
        var relationships = (metadata.ManyToOneRelationships ?? Array.Empty<Relationship>()).Select(relation => ToRelation(relation, ExplorerRelationKind.ManyToOne))
            .Concat((metadata.OneToManyRelationships ?? Array.Empty<Relationship>()).Select(relation => ToRelation(relation, ExplorerRelationKind.OneToMany)))
            .Concat((metadata.ManyToManyRelationships ?? Array.Empty<ManyToManyRelationship>()).Select(relation => new ExplorerRelation(ExplorerRelationKind.ManyToMany, relation.SchemaName, relation.Entity1LogicalName, null, relation.Entity2LogicalName, null, relation.IntersectEntityName, Entity1IntersectAttribute: relation.Entity1IntersectAttribute, Entity2IntersectAttribute: relation.Entity2IntersectAttribute)))
            .OrderBy(relation => relation.Kind).ThenBy(relation => relation.SchemaName ?? "", StringComparer.OrdinalIgnoreCase).ToArray();
        // Keys are sorted before mapping. Their display name reads only UserLocalizedLabel and not
        // LabelText, falling back to the logical name and then "Key".
        var keys = (metadata.Keys ?? Array.Empty<Key>()).OrderBy(key => key.LogicalName ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(key => new ExplorerKey(key.LogicalName, key.SchemaName, key.DisplayName?.UserLocalizedLabel?.Label ?? key.LogicalName ?? "Key", key.KeyAttributes)).ToArray();
        return new ExplorerTableMetadata(columns, relationships, keys, LabelText(metadata.DisplayName), metadata.TableType, LabelText(metadata.Description), metadata.PrimaryIdAttribute);
    }
    private static ExplorerRelation ToRelation(Relationship relation, ExplorerRelationKind kind) => new(kind, relation.SchemaName, relation.ReferencedEntity, relation.ReferencedAttribute, relation.ReferencingEntity, relation.ReferencingAttribute, null);
    /// <summary>
    /// If UserLocalizedLabel is present but its Label is null, the first non-blank entry of
    /// LocalizedLabels is used. A null label, or one with no usable text, yields "".
    /// </summary>
    private static string LabelText(Label? label) => label?.UserLocalizedLabel?.Label ?? label?.LocalizedLabels?.FirstOrDefault(localized => !string.IsNullOrWhiteSpace(localized.Label))?.Label ?? "";
    /// <summary>
    /// Every field is nullable, so properties missing from the JSON arrive as null and are handled
    /// by the fallbacks in ReadAsync.
    /// </summary>
    internal sealed record TableMetadata(Column[]? Attributes, Relationship[]? ManyToOneRelationships, Relationship[]? OneToManyRelationships, ManyToManyRelationship[]? ManyToManyRelationships, Key[]? Keys, Label? DisplayName = null, string? TableType = null, Label? Description = null, string? PrimaryIdAttribute = null);
    internal sealed record Column(string? LogicalName, string? SchemaName, string? AttributeType, TypeName? AttributeTypeName, Label? DisplayName, Label? Description, bool? IsPrimaryId, bool? IsPrimaryName, bool? IsCustomAttribute, DateTime? ModifiedOn);
    internal sealed record TypeName(string? Value);
    internal sealed record Label(LocalizedLabel? UserLocalizedLabel, LocalizedLabel[]? LocalizedLabels);
    internal sealed record LocalizedLabel(string? Label);
    internal sealed record Relationship(string? SchemaName, string? ReferencedEntity, string? ReferencedAttribute, string? ReferencingEntity, string? ReferencingAttribute);
    internal sealed record ManyToManyRelationship(string? SchemaName, string? Entity1LogicalName, string? Entity2LogicalName, string? IntersectEntityName, string? Entity1IntersectAttribute = null, string? Entity2IntersectAttribute = null);
    internal sealed record Key(string? LogicalName, string? SchemaName, Label? DisplayName, string[]? KeyAttributes);
}
