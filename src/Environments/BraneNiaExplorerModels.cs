using System;
using System.Linq;

namespace BraneNia.Environments
{
    /// <summary>
    /// Represents a Dataverse table summary for the explorer tree.
    /// </summary>
    /// <param name="MetadataId">Metadata identifier for the table.</param>
    /// <param name="LogicalName">Logical name of the table.</param>
    /// <param name="SchemaName">Schema name of the table.</param>
    /// <param name="EntitySetName">Entity set name used by the Web API.</param>
    /// <param name="DisplayName">Display name of the table.</param>
    /// <param name="Description">Description text for the table.</param>
    /// <param name="TableType">Table type such as standard or custom.</param>
    /// <param name="PrimaryIdAttribute">Primary id attribute of the table.</param>
    /// <param name="PrimaryNameAttribute">Primary name attribute of the table.</param>
    /// <param name="OwnershipType">Ownership type of the table.</param>
    /// <param name="ModifiedOn">Last modified timestamp from metadata.</param>
    internal sealed record ExplorerTable(
        Guid? MetadataId,
        string? LogicalName,
        string? SchemaName,
        string? EntitySetName,
        string? DisplayName,
        string? Description,
        string? TableType,
        string? PrimaryIdAttribute,
        string? PrimaryNameAttribute,
        string? OwnershipType,
        DateTime? ModifiedOn);

    /// <summary>
    /// Represents a Dataverse solution summary for the explorer tree.
    /// </summary>
    /// <param name="SolutionId">Solution identifier.</param>
    /// <param name="FriendlyName">Friendly display name of the solution.</param>
    /// <param name="UniqueName">Unique logical name of the solution.</param>
    internal sealed record ExplorerSolution(
        Guid SolutionId,
        string? FriendlyName,
        string? UniqueName);

    /// <summary>
    /// Represents loaded table metadata for the explorer UI.
    /// </summary>
    /// <param name="Columns">Column metadata items.</param>
    /// <param name="Relations">Relationship metadata items.</param>
    /// <param name="Keys">Alternate key metadata items.</param>
    /// <param name="DisplayName">Display name of the selected table.</param>
    /// <param name="TableType">Table type of the selected table.</param>
    /// <param name="Description">Description text of the selected table.</param>
    /// <param name="PrimaryIdAttribute">Primary id attribute of the selected table.</param>
    internal sealed record ExplorerTableMetadata(
        ExplorerColumn[] Columns,
        ExplorerRelation[] Relations,
        ExplorerKey[] Keys,
        string? DisplayName = null,
        string? TableType = null,
        string? Description = null,
        string? PrimaryIdAttribute = null);

    /// <summary>
    /// Represents additional child items loaded under a table node.
    /// </summary>
    /// <param name="Metadata">Loaded metadata folders and items.</param>
    /// <param name="Forms">Form items for the selected table.</param>
    /// <param name="Views">View items for the selected table.</param>
    internal sealed record ExplorerTableChildren(
        ExplorerTableMetadata Metadata,
        ExplorerForm[] Forms,
        ExplorerView[] Views);
}
