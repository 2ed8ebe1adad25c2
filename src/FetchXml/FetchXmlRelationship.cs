/*
 * The relationship routes that the FetchXML language server discovers and the editor inserts as
 * link-entity elements; shared by the server and the Visual Studio drop handler.
 */
using System.Text.Json.Serialization;

namespace BraneNia.FetchXml;

/// <summary>
/// Server-discovered Dataverse relationship, in FetchXML link order: outer link first.
/// </summary>
internal sealed record FetchXmlRelationshipLink(
    [property: JsonPropertyName("table")] string Table,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("child")] FetchXmlRelationshipLink? Child = null);

/// <summary>
/// One relationship route and its display label.
/// </summary>
internal sealed record FetchXmlRelationshipChoice(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("link")] FetchXmlRelationshipLink Link);
