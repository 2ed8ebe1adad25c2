/*
 * Immutable value record describing one column; every field is nullable, so missing metadata stays
 * null.
 */
namespace BraneNia.Environments;

using System;

internal sealed record ExplorerColumn(
	string? LogicalName,
	string? SchemaName,
	string? DisplayName,
	string? Description,
	string? ColumnType,
	bool? IsPrimaryId,
	bool? IsPrimaryName,
	bool? IsCustom,
	DateTime? ModifiedOn);
