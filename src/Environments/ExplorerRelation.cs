/*
 * Immutable record of a relation: its kind plus referenced, referencing and intersect entity
 * names.
 */
namespace BraneNia.Environments;

internal sealed record ExplorerRelation(
	ExplorerRelationKind Kind,
	string? SchemaName,
	string? ReferencedEntity,
	string? ReferencedAttribute,
	string? ReferencingEntity,
	string? ReferencingAttribute,
	string? IntersectEntityName);
