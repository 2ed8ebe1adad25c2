namespace BraneNia.Cli;

/// <summary>
/// The parsed form of a Dataverse Web API URL: where its path starts, its segments, its query
/// options and the errors the parser found.
/// </summary>
internal sealed class ODataUrlSyntax
{
    public ODataUrlSyntax(int pathStart, IReadOnlyList<ODataPathSegment> path, IReadOnlyList<ODataQueryOption> query,
        IReadOnlyList<ODataUrlError> errors)
    {
        PathStart = pathStart;
        Path = path;
        Query = query;
        Errors = errors;
    }

    /// <summary>
    /// The index just after scheme and authority, or 0 for a relative URL.
    /// </summary>
    public int PathStart { get; }

    public IReadOnlyList<ODataPathSegment> Path { get; }

    public IReadOnlyList<ODataQueryOption> Query { get; }

    public IReadOnlyList<ODataUrlError> Errors { get; }

    /// <summary>
    /// Parses a URL.
    /// </summary>
    /// <param name="text">The URL text.</param>
    /// <returns>The syntax.</returns>
    public static ODataUrlSyntax Parse(string text) => new ODataUrlParser(text).Parse();

    /// <summary>
    /// Compares percent-decoded text with an expected name, ordinally, so %24select equals $select.
    /// </summary>
    public static bool TextEquals(ReadOnlySpan<char> text, string expected)
    {
        var index = 0;
        foreach (var character in expected)
        {
            if (index >= text.Length || ODataUrlLexer.ReadCharacter(text, index, out var width) != character) return false;
            index += width;
        }
        return index == text.Length;
    }

    /// <summary>
    /// Returns the index just after <c>scheme://authority</c> of an absolute URL, or 0.
    /// </summary>
    public static int FindPathStart(ReadOnlySpan<char> text)
    {
        var index = 0;
        while (index < text.Length && (char.IsAsciiLetter(text[index]) ||
            index > 0 && (char.IsAsciiDigit(text[index]) || text[index] is '+' or '-' or '.')))
            index++;
        if (index == 0 || !text[index..].StartsWith("://")) return 0;
        index += 3;
        while (index < text.Length && text[index] is not ('/' or '?' or '#')) index++;
        return index;
    }
}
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
