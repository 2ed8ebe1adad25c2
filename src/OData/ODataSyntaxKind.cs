/*
 * Each member tags one span type in a request document: directives and variables, the request line
 * and headers, JSON body tokens, and URL path and query tokens.
 */
using System.Buffers;
namespace BraneNia.OData;

/// <summary>Classification categories for OData editor coloring.</summary>
internal enum ODataSyntaxKind
{
	Heading,
	Comment,
	NameDirective,
	IfDirective,
	AssertDirective,
	VariableDeclaration,
	VariableReference,
	HttpMethod,
	RequestTarget,
	HttpVersion,
	HeaderName,
	HeaderValue,
	JsonProperty,
	JsonString,
	JsonEscape,
	JsonNumber,
	JsonKeyword,
	JsonPunctuation,
	UrlPath,
	UrlKeyword,
	UrlFunction,
	UrlString,
	UrlNumber,
	UrlOperator,
	UrlPunctuation
}
