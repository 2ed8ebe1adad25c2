/*
 * Decodes characters and classifies punctuation for OData URL text held in a span. ReadCharacter
 * turns a valid percent-escape into its character and reports how many source characters it used.
 * Punctuation turns a character into a token kind, and the encoded flag says whether the character
 * came from an escape.
 */
using System;

namespace BraneNia.Cli
{
    internal ref struct ODataUrlLexer
    {
        private readonly ReadOnlySpan<char> source;
        private int position;

        public ODataUrlLexer(ReadOnlySpan<char> text, int start) { source = text; position = start; }

        /// <summary>
        /// '?', '&amp;' and '#' count as structure only when written literally; percent-encoded,
        /// they fall through to Word. The other listed characters map to their kind either way.
        /// </summary>
        private static ODataTokenKind Punctuation(char character, bool encoded)
            => character switch
            {
                '(' => ODataTokenKind.Open,
                ')' => ODataTokenKind.Close,
                '/' => ODataTokenKind.Slash,
                ';' => ODataTokenKind.Semicolon,
                ',' => ODataTokenKind.Comma,
                '=' => ODataTokenKind.Equals,
                ':' => ODataTokenKind.Colon,
                '?' when !encoded => ODataTokenKind.Question,
                '&' when !encoded => ODataTokenKind.Ampersand,
                '#' when !encoded => ODataTokenKind.Fragment,
                _ => ODataTokenKind.Word
            };

        public static char ReadCharacter(ReadOnlySpan<char> source, int index, out int width)
        {
            // Percent-escapes are data, not document-level styling.
            var c = source[index];
            // A decode needs two more characters after '%'. Example: "%41" gives high 4 and low 1,
            // so 4*16+1 = 65 = 'A' with width 3. "%4" or "%zz" is returned as a plain '%' with
            // width 1.
            if (c == '%' && index + 2 < source.Length)
            {
                var high = Hex(source[index + 1]);
                var low = Hex(source[index + 2]);
                if (high >= 0 && low >= 0) { width = 3; return (char)(high * 16 + low); }
            }
            width = 1;
            return c;
        }

        /// <summary>
        /// Returns -1 for any non-hex character, which makes the caller skip decoding.
        /// </summary>
        private static int Hex(char character)
            => character is >= '0' and <= '9' ? character - '0' : character is >= 'a' and <= 'f' ? character - 'a' + 10 : character is >= 'A' and <= 'F' ? character - 'A' + 10 : -1;
    }
}
