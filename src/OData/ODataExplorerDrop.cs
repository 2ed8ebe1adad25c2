/*
 * Records describe a dropped table or column, an optional relationship and the labelled text
 * insertion it yields.
 */
namespace BraneNia.OData;


using System;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

internal sealed record ODataExplorerDrop(string Target, int Offset, string EntitySet, string Column, string OrganizationUrl, bool UseImplicitSelect = true, ODataExplorerRelationship? Relationship = null, bool Navigate = false, string[]? KeyColumns = null);

internal sealed record ODataExplorerRelationship(string NavigationProperty, string PartnerTable, string PartnerNavigationProperty);

internal sealed record ODataExplorerDropEdit([property: JsonPropertyName("offset")] int Offset, [property: JsonPropertyName("text")] string Text, [property: JsonPropertyName("label")] string Label);
