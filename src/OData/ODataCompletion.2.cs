/*
 * Kinds of editor completion suggestions, and the error categories for resolving an expected
 * value.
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

internal enum ODataExpectedErrorKind
{
	None,
	UnresolvedVariable,
	MissingCapture,
	SelectorMissingOrWrongType,
	NonScalar,
	InvalidJson,
	BodyUnavailable,
	NumberOutOfRange,
	LimitExceeded,
	Other
}
