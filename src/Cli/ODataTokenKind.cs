/*
 * Token kinds produced when scanning OData text, where End marks exhausted input.
 */
namespace BraneNia.Cli;

internal enum ODataTokenKind
{
	End,
	Word,
	Literal,
	Placeholder,
	Open,
	Close,
	Slash,
	Question,
	Ampersand,
	Fragment,
	Semicolon,
	Comma,
	Equals,
	Colon,
	Minus
}
