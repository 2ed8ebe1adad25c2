namespace BraneNia.OData;
/// <summary>
/// Describes the text role for one URL span.
/// </summary>
internal enum ODataSyntaxKind
{
    /// <summary>
    /// A section heading.
    /// </summary>
    Heading,
    /// <summary>
    /// A comment.
    /// </summary>
    Comment,
    /// <summary>
    /// A name directive.
    /// </summary>
    NameDirective,
    /// <summary>
    /// A conditional directive.
    /// </summary>
    IfDirective,
    /// <summary>
    /// An assertion directive.
    /// </summary>
    AssertDirective,
    /// <summary>
    /// A variable declaration.
    /// </summary>
    VariableDeclaration,
    /// <summary>
    /// A variable reference.
    /// </summary>
    VariableReference,
    /// <summary>
    /// An HTTP method.
    /// </summary>
    HttpMethod,
    /// <summary>
    /// A request target.
    /// </summary>
    RequestTarget,
    /// <summary>
    /// An HTTP version.
    /// </summary>
    HttpVersion,
    /// <summary>
    /// An HTTP header name.
    /// </summary>
    HeaderName,
    /// <summary>
    /// An HTTP header value.
    /// </summary>
    HeaderValue,
    /// <summary>
    /// A JSON member name.
    /// </summary>
    JsonProperty,
    /// <summary>
    /// A JSON string.
    /// </summary>
    JsonString,
    /// <summary>
    /// A JSON escape.
    /// </summary>
    JsonEscape,
    /// <summary>
    /// A JSON number.
    /// </summary>
    JsonNumber,
    /// <summary>
    /// A JSON keyword.
    /// </summary>
    JsonKeyword,
    /// <summary>
    /// JSON punctuation.
    /// </summary>
    JsonPunctuation,
    /// <summary>
    /// A URL path item.
    /// </summary>
    UrlPath,
    /// <summary>
    /// A URL structural keyword.
    /// </summary>
    UrlKeyword,
    /// <summary>
    /// A URL function name.
    /// </summary>
    UrlFunction,
    /// <summary>
    /// A URL string.
    /// </summary>
    UrlString,
    /// <summary>
    /// A URL number.
    /// </summary>
    UrlNumber,
    /// <summary>
    /// A URL operator.
    /// </summary>
    UrlOperator,
    /// <summary>
    /// URL punctuation.
    /// </summary>
    UrlPunctuation
}
/// <summary>
/// Classifies one assertion diagnostic.
/// </summary>
internal enum ODataAssertionErrorKind
{
    /// <summary>
    /// No assertion diagnostic.
    /// </summary>
    None,
    /// <summary>
    /// An expected value is unavailable.
    /// </summary>
    ExpectedUnavailable,
    /// <summary>
    /// A JSON selector cannot match.
    /// </summary>
    SelectorMissingOrWrongType,
    /// <summary>
    /// A body is invalid JSON.
    /// </summary>
    InvalidJson,
    /// <summary>
    /// A selected value is not scalar.
    /// </summary>
    NonScalar,
    /// <summary>
    /// A response body is unavailable.
    /// </summary>
    BodyUnavailable,
    /// <summary>
    /// A number is outside the supported range.
    /// </summary>
    NumberOutOfRange
}
/// <summary>
/// Classifies one expected value diagnostic.
/// </summary>
internal enum ODataExpectedErrorKind
{
    /// <summary>
    /// No expected diagnostic.
    /// </summary>
    None,
    /// <summary>
    /// A variable cannot resolve.
    /// </summary>
    UnresolvedVariable,
    /// <summary>
    /// A captured value is missing.
    /// </summary>
    MissingCapture,
    /// <summary>
    /// A JSON selector cannot match.
    /// </summary>
    SelectorMissingOrWrongType,
    /// <summary>
    /// A selected value is not scalar.
    /// </summary>
    NonScalar,
    /// <summary>
    /// A body is invalid JSON.
    /// </summary>
    InvalidJson,
    /// <summary>
    /// A body is unavailable.
    /// </summary>
    BodyUnavailable,
    /// <summary>
    /// A number is outside the supported range.
    /// </summary>
    NumberOutOfRange,
    /// <summary>
    /// A limit was exceeded.
    /// </summary>
    LimitExceeded,
    /// <summary>
    /// Any other diagnostic.
    /// </summary>
    Other
}
