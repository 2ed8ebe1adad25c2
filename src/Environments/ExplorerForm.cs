/*
 * Carries one form's identifiers, names, numeric codes, default flag and publish time as an
 * immutable record.
 */
using System;

namespace BraneNia.Environments
{
	internal sealed record ExplorerForm(Guid? FormId, string Name, string Description, int? Type, int? FormActivationState, int? FormPresentation, bool? IsDefault, DateTimeOffset? PublishedOn, string UniqueName);
}
