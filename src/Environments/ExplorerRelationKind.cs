/*
 * Direction of a relationship between two tables in explorer metadata.
 */
namespace BraneNia.Environments;

internal enum ExplorerRelationKind
{
	ManyToOne,
	OneToMany,
	ManyToMany
}
