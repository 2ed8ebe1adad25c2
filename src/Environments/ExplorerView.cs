/*
 * Immutable record of a view's identifier, name, query type, flags and modification time, all
 * nullable.
 */
namespace BraneNia.Environments;

using System;

internal sealed record ExplorerView(
	Guid? SavedQueryId,
	string? Name,
	string? Description,
	int? QueryType,
	bool? IsQuickFindQuery,
	bool? IsDefault,
	DateTime? ModifiedOn);
