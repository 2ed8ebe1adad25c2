/*
 * Marks which source each completion item came from.
 */
namespace BraneNia.OData;

internal enum ODataCompletionKind
{
	DocumentVariable,
	EnvironmentVariable,
	BuiltInVariable,
	NamedRequest,
	ResponseMember
}
