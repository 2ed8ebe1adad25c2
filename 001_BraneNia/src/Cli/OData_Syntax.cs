namespace BraneNia.Cli;

/// <summary>
/// Represents one resource path segment in a Dataverse Web API URL.
/// </summary>
internal readonly record struct ODataPathSegment(
    UrlSpan Name,
    UrlSpan? Arguments,
    ODataExpression[]? ArgumentExpressions = null
);

/// <summary>
/// Represents one query option in a Dataverse Web API URL.
/// </summary>
internal readonly record struct ODataQueryOption(
    UrlSpan Name,
    UrlSpan? Value,
    ODataOptionKind Kind,
    ODataProjectionItem[]? Projection = null,
    ODataExpression[]? Expressions = null
);

/// <summary>
/// Represents one option projection item, such as <c>Owner($select=fullname)</c>.
/// </summary>
internal readonly record struct ODataProjectionItem(
    UrlSpan Span,
    ODataPathSegment[] Path,
    ODataOptionGroup? Group
);

/// <summary>
/// A list of options in either a query or a projection item.
/// </summary>
internal sealed record ODataOptionGroup(
    UrlSpan Span,
    ODataQueryOption[] Options,
    bool IsClosed
);

/// <summary>
/// AST node for a parsed OData expression.
/// </summary>
internal sealed record ODataExpression(
    ODataExpressionKind Kind,
    UrlSpan Span,
    UrlSpan Head,
    ODataExpression? Left = null,
    ODataExpression? Right = null,
    ODataExpression[]? Items = null
);

/// <summary>
/// Represents one generic parser diagnostic.
/// </summary>
internal readonly record struct ODataUrlError(UrlSpan Span, string Message);
