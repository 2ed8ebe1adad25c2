namespace BraneNia.Cli;
/// <summary>
/// Reads percent encoded URL characters.
/// </summary>
internal ref struct ODataUrlLexer
{
    private readonly ReadOnlySpan<char> source;
    private int position;

    /// <summary>
    /// Creates a URL lexer.
    /// </summary>
    /// <param name="text">The URL text.</param>
    /// <param name="start">The first character index.</param>
    public ODataUrlLexer(ReadOnlySpan<char> text, int start)
    {
        source = text;
        position = start;
    }

    /// <summary>
    /// Maps literal punctuation to its token kind.
    /// </summary>
    /// <param name="character">The character.</param>
    /// <param name="encoded">True when the character was encoded.</param>
    /// <returns>The token kind.</returns>
    private static ODataTokenKind Punctuation(char character, bool encoded) =>
        character switch
        {
            '(' => ODataTokenKind.Open,
            ')' => ODataTokenKind.Close,
            '/' => ODataTokenKind.Slash,
            '?' when !encoded => ODataTokenKind.Question,
            '&' when !encoded => ODataTokenKind.Ampersand,
            '#' when !encoded => ODataTokenKind.Fragment,
            ';' => ODataTokenKind.Semicolon,
            ',' => ODataTokenKind.Comma,
            '=' => ODataTokenKind.Equals,
            ':' => ODataTokenKind.Colon,
            _ => ODataTokenKind.Word
        };

    /// <summary>
    /// Reads one logical character.
    /// </summary>
    /// <param name="source">The text.</param>
    /// <param name="index">The raw start.</param>
    /// <param name="width">Set to the raw width.</param>
    /// <returns>The logical character.</returns>
    public static char ReadCharacter(ReadOnlySpan<char> source, int index, out int width)
    {
        var character = source[index];
        if (character == '%' && index + 2 < source.Length)
        {
            var high = Hex(source[index + 1]);
            if (high >= 0)
            {
                var low = Hex(source[index + 2]);
                if (low >= 0)
                {
                    width = 3;
                    return (char)((high * 16) + low);
                }
            }
        }
        width = 1;
        return character;
    }

    /// <summary>
    /// Reads one hexadecimal digit.
    /// </summary>
    /// <param name="character">The character.</param>
    /// <returns>The digit value or -1.</returns>
    private static int Hex(char character) =>
        character is >= '0' and <= '9' ? character - '0' :
        character is >= 'a' and <= 'f' ? character - 'a' + 10 :
        character is >= 'A' and <= 'F' ? character - 'A' + 10 : -1;
}
