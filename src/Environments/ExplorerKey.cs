/*
 * Immutable record holding a key's names and the array of attribute names it spans.
 */
namespace BraneNia.Environments;

internal sealed record ExplorerKey(
	string? LogicalName,
	string? SchemaName,
	string? DisplayName,
	string[]? KeyAttributes);
