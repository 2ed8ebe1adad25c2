using System;

namespace BraneNia.Cli;

/// <summary>
/// A range of raw characters in an OData URL, from Start up to End (exclusive).
/// </summary>
internal readonly record struct UrlSpan(int Start, int End)
{
    /// <summary>
    /// Returns the raw characters of this span.
    /// </summary>
    public ReadOnlySpan<char> Slice(string text) => text.AsSpan(Start, End - Start);

    /// <summary>
    /// True when a caret at the offset touches the span, its end included.
    /// </summary>
    public bool ContainsCaret(int offset) => offset >= Start && offset <= End;
}

internal readonly record struct ODataToken(ODataTokenKind Kind, UrlSpan Span, bool IsEncoded = false, bool IsClosed = true);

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
    /// Reads the next token, skipping whitespace; at the end it returns End at the end of the text.
    /// </summary>
    /// <returns>The token.</returns>
    public ODataToken Next()
    {
        while (position < source.Length)
        {
            var blank = ReadCharacter(source, position, out var skipped);
            if (!char.IsWhiteSpace(blank)) break;
            position += skipped;
        }
        var start = position;
        if (start >= source.Length) return new ODataToken(ODataTokenKind.End, new UrlSpan(start, start));
        if (source[start] == '{' && start + 1 < source.Length && source[start + 1] == '{')
        {
            var close = source.Slice(start + 2).IndexOf("}}".AsSpan());
            position = close < 0 ? source.Length : start + close + 4;
            return new ODataToken(ODataTokenKind.Placeholder, new UrlSpan(start, position), false, close >= 0);
        }
        var character = ReadCharacter(source, start, out var width);
        var encoded = width > 1;
        if (character == '\'')
        {
            position += width;
            while (position < source.Length)
            {
                var quote = ReadCharacter(source, position, out var used);
                position += used;
                if (quote != '\'') continue;
                if (position >= source.Length || ReadCharacter(source, position, out used) != '\'')
                    return new ODataToken(ODataTokenKind.Literal, new UrlSpan(start, position), encoded);
                position += used;
            }
            return new ODataToken(ODataTokenKind.Literal, new UrlSpan(start, position), encoded, false);
        }
        var kind = Punctuation(character, encoded);
        if (kind == ODataTokenKind.Fragment)
        {
            position = source.Length;
            return new ODataToken(kind, new UrlSpan(start, position));
        }
        if (kind != ODataTokenKind.Word)
        {
            position += width;
            return new ODataToken(kind, new UrlSpan(start, position), encoded);
        }
        if (character == '-' && position + width < source.Length)
        {
            var following = ReadCharacter(source, position + width, out _);
            if (!(following >= '0' && following <= '9') && following != '.' &&
                !source.Slice(position + width).StartsWith("INF".AsSpan()))
            {
                position += width;
                return new ODataToken(ODataTokenKind.Minus, new UrlSpan(start, position), encoded);
            }
        }
        while (position < source.Length)
        {
            if (source[position] == '{' && position + 1 < source.Length && source[position + 1] == '{') break;
            var next = ReadCharacter(source, position, out var used);
            if (char.IsWhiteSpace(next) || next == '\'' || Punctuation(next, used > 1) != ODataTokenKind.Word) break;
            encoded |= used > 1;
            position += used;
        }
        return new ODataToken(ODataTokenKind.Word, new UrlSpan(start, position), encoded);
    }

    /// <summary>
    /// Skips an option value that has no typed parser and returns the token that ends it: an
    /// ampersand, the end or a fragment, or, when nested, a semicolon or closing parenthesis outside
    /// any group the value opens.
    /// </summary>
    /// <param name="nested">True inside a group of nested options.</param>
    /// <returns>The boundary token.</returns>
    public ODataToken NextAfterOpaqueValue(bool nested)
    {
        var depth = 0;
        while (true)
        {
            var token = Next();
            switch (token.Kind)
            {
                case ODataTokenKind.End:
                case ODataTokenKind.Fragment:
                case ODataTokenKind.Ampersand:
                    return token;
                case ODataTokenKind.Open:
                    depth++;
                    break;
                case ODataTokenKind.Semicolon when nested && depth == 0:
                    return token;
                case ODataTokenKind.Close when depth == 0:
                    if (nested) return token;
                    break;
                case ODataTokenKind.Close:
                    depth--;
                    break;
            }
        }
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
