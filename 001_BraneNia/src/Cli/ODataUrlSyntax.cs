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
/// Describes the kind of an OData URL expression.
/// </summary>
internal enum ODataExpressionKind
{
    /// <summary>
    /// A word or quoted identifier.
    /// </summary>
    Name,
    /// <summary>
    /// A quoted string or quoted binary value.
    /// </summary>
    Literal,
    /// <summary>
    /// A placeholder.
    /// </summary>
    Placeholder,
    /// <summary>
    /// An expression enclosed in parentheses.
    /// </summary>
    Parenthesized,
    /// <summary>
    /// An expression with one operand.
    /// </summary>
    Unary,
    /// <summary>
    /// An expression with two operands.
    /// </summary>
    Binary,
    /// <summary>
    /// A member access or collection path.
    /// </summary>
    Member,
    /// <summary>
    /// A function call.
    /// </summary>
    Call,
    /// <summary>
    /// A named call argument.
    /// </summary>
    NamedArgument,
    /// <summary>
    /// A lambda.
    /// </summary>
    Lambda,
    /// <summary>
    /// A parsing gap.
    /// </summary>
    Missing
}
/// <summary>
/// Describes an OData query option.
/// </summary>
internal enum ODataOptionKind
{
    /// <summary>
    /// Any option without a typed parser.
    /// </summary>
    Other,
    /// <summary>
    /// The select option.
    /// </summary>
    Select,
    /// <summary>
    /// The expand option.
    /// </summary>
    Expand,
    /// <summary>
    /// The filter option.
    /// </summary>
    Filter,
    /// <summary>
    /// The order by option.
    /// </summary>
    OrderBy,
    /// <summary>
    /// The compute option.
    /// </summary>
    Compute,
    /// <summary>
    /// The search option.
    /// </summary>
    Search,
    /// <summary>
    /// The apply option.
    /// </summary>
    Apply,
    /// <summary>
    /// A parameter alias option.
    /// </summary>
    Alias,
    /// <summary>
    /// A named value option.
    /// </summary>
    Scalar
}
/// <summary>
/// Describes the kind of an OData URL token.
/// </summary>
internal enum ODataTokenKind
{
    /// <summary>
    /// The end of the text.
    /// </summary>
    End,
    /// <summary>
    /// A word.
    /// </summary>
    Word,
    /// <summary>
    /// A quoted literal.
    /// </summary>
    Literal,
    /// <summary>
    /// A placeholder.
    /// </summary>
    Placeholder,
    /// <summary>
    /// An opening parenthesis.
    /// </summary>
    Open,
    /// <summary>
    /// A closing parenthesis.
    /// </summary>
    Close,
    /// <summary>
    /// A slash.
    /// </summary>
    Slash,
    /// <summary>
    /// A query start.
    /// </summary>
    Question,
    /// <summary>
    /// A query option separator.
    /// </summary>
    Ampersand,
    /// <summary>
    /// A fragment start.
    /// </summary>
    Fragment,
    /// <summary>
    /// A semicolon.
    /// </summary>
    Semicolon,
    /// <summary>
    /// A comma.
    /// </summary>
    Comma,
    /// <summary>
    /// An equals sign.
    /// </summary>
    Equals,
    /// <summary>
    /// A colon.
    /// </summary>
    Colon,
    /// <summary>
    /// A minus sign.
    /// </summary>
    Minus
}
