namespace BraneNia.Cli;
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
