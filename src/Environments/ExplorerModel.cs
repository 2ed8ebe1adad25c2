/*
 * Immutable positional records carry tables, solutions and per-table metadata, and
 * ExplorerTableChildren nests one table's metadata alongside its forms and views.
 */
using System;

namespace BraneNia.Environments
{
	internal sealed record ExplorerTable(Guid? MetadataId, string LogicalName, string SchemaName, string EntitySetName, string DisplayName, string Description, string TableType, string PrimaryIdAttribute, string PrimaryNameAttribute, string OwnershipType, DateTime? ModifiedOn);
	internal sealed record ExplorerSolution(Guid SolutionId, string FriendlyName, string UniqueName);
	/// <summary>
	/// Record equality compares these arrays by reference, so copies holding equal elements in
	/// separate arrays are unequal.
	/// </summary>
	internal sealed record ExplorerTableMetadata(ExplorerColumn[] Columns, ExplorerRelation[] Relations, ExplorerKey[] Keys);
	internal sealed record ExplorerTableChildren(ExplorerTableMetadata Metadata, ExplorerForm[] Forms, ExplorerView[] Views);
}
