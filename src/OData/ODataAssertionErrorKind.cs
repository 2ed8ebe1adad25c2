/*
 * Reasons an assertion could not be evaluated; None means no error occurred.
 */
namespace BraneNia.OData;

internal enum ODataAssertionErrorKind
{
	None,
	ExpectedUnavailable,
	SelectorMissingOrWrongType,
	InvalidJson,
	NonScalar,
	BodyUnavailable,
	NumberOutOfRange
}
