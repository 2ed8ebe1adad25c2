using System;

namespace BraneNia.Environments;

/// <summary>Metadata for a single table (entity) in the environment.</summary>
internal sealed record ExplorerTableMetadata(
    ExplorerColumn[] Columns,
    ExplorerRelation[] Relations,
    ExplorerKey[] Keys);

/// <summary>Metadata for a single column (attribute) in a table.</summary>
internal sealed record ExplorerColumn(
    string LogicalName,
    string SchemaName,
    string DisplayName,
    string Description,
    string ColumnType,
    bool? IsPrimaryId,
    bool? IsPrimaryName,
    bool? IsCustom,
    DateTime? ModifiedOn);

/// <summary>Metadata for a single relationship (N:1, 1:N, or N:N) in a table.</summary>
internal sealed record ExplorerRelation(
    ExplorerRelationKind Kind,
    string SchemaName,
    string ReferencedEntity,
    string ReferencedAttribute,
    string ReferencingEntity,
    string ReferencingAttribute,
    string IntersectEntityName);

/// <summary>Metadata for a single key (alternate key) in a table.</summary>
internal sealed record ExplorerKey(
    string LogicalName,
    string SchemaName,
    string DisplayName,
    string[] KeyAttributes);
