// Stand-in for the XML syntax-tree package Microsoft.Language.Xml (GuiLabs.Language.Xml, not served by the package feed).
// Only the members this repository calls, written from those callers.
using System.Collections.Generic;

namespace Microsoft.Language.Xml
{
    /// <summary>
    /// An error-tolerant XML parser. It never throws, and its tree covers the whole text. Trivia: in content, a run of
    /// white space before markup is leading trivia of the markup's first token, and text holding anything else is one
    /// text node; inside tags, names, '=' and closing quotes keep the spaces and tabs that follow them on their line,
    /// and a line break with the indentation after it leads the next token. A missing piece is a zero-width token at
    /// the end of the previous token's full span, with a diagnostic.
    /// </summary>
    public static class Parser
    {
        public static XmlDocumentSyntax ParseText(string text) => new Reader(text ?? "").ParseDocument();

        private sealed class Reader
        {
            private readonly string text;
            private readonly List<string> open = new List<string>();
            private int position;

            internal Reader(string text) => this.text = text;

            internal XmlDocumentSyntax ParseDocument()
            {
                var children = new List<SyntaxNode>();
                IXmlElementSyntax root = null;
                SkippedTokensTriviaSyntax skipped = null;
                while (true)
                {
                    var markup = White(position);
                    if (markup == text.Length)
                        break;
                    if (At(markup, "<?xml") && children.Count == 0 && root == null)
                        children.Add(new XmlDeclarationSyntax(Delimited(markup, "<?", "?>", ERRID.ERR_ExpectedXmlEndPI)));
                    else if (At(markup, "<!--") || At(markup, "<?"))
                        children.Add(Misc(markup));
                    else if (root != null)
                    {
                        // A second root, text or an end tag after the root: skipped to the end, without a diagnostic.
                        var end = text.Length;
                        while (char.IsWhiteSpace(text[end - 1]))
                            end--;
                        skipped = new SkippedTokensTriviaSyntax(Token(SyntaxKind.BadToken, markup, end, false));
                        children.Add(skipped);
                        break;
                    }
                    else if (text[markup] == '<' && !At(markup, "</"))
                    {
                        var element = Element(markup);
                        root = (IXmlElementSyntax)element;
                        children.Add(element);
                    }
                    else
                    {
                        // Text or an end tag before the root element.
                        var end = text.IndexOf('<', markup + 1);
                        var bad = new SkippedTokensTriviaSyntax(Token(SyntaxKind.BadToken, markup, end < 0 ? text.Length : end, false));
                        children.Add(bad.WithDiagnostic<SyntaxNode>(new DiagnosticInfo(text[markup] == '<' ? ERRID.ERR_XmlEndElementNoMatchingStart : ERRID.ERR_Syntax)));
                    }
                }
                var eof = Token(SyntaxKind.EndOfFileToken, text.Length, text.Length, false);
                children.Add(eof);
                return new XmlDocumentSyntax(children.ToArray(), root, skipped, eof);
            }

            /// <summary>An element starting with '&lt;' at <paramref name="markup"/>, its leading trivia before that.</summary>
            private XmlNodeSyntax Element(int markup)
            {
                var lessThan = Punctuation(SyntaxKind.LessThanToken, markup, 1, false);
                var name = Name();
                var attributes = new List<SyntaxNode>();
                while (true)
                {
                    var next = White(position);
                    if (next == text.Length || text[next] == '<')
                        break;
                    if (text[next] == '>' || At(next, "/>"))
                        break;
                    if (IsNameStart(text[next]))
                    {
                        attributes.Add(Attribute(next));
                        continue;
                    }
                    // A stray character inside the tag.
                    var stray = Token(SyntaxKind.BadToken, next, next + 1, true);
                    attributes.Add(new SkippedTokensTriviaSyntax(stray).WithDiagnostic<SyntaxNode>(new DiagnosticInfo(ERRID.ERR_Syntax)));
                }
                var close = White(position);
                if (At(close, "/>"))
                    return new XmlEmptyElementSyntax(lessThan, name, attributes.ToArray(), Punctuation(SyntaxKind.SlashGreaterThanToken, close, 2, false));
                var start = new XmlElementStartTagSyntax(lessThan, name, attributes.ToArray(), GreaterThan(close));

                open.Add(start.Name);
                var content = new List<SyntaxNode>();
                XmlElementEndTagSyntax end = null;
                while (end == null)
                {
                    var markupStart = White(position);
                    if (markupStart == text.Length)
                        break;
                    if (text[markupStart] != '<')
                    {
                        var textEnd = text.IndexOf('<', markupStart);
                        content.Add(new XmlTextSyntax(Token(SyntaxKind.XmlTextLiteralToken, position, textEnd < 0 ? text.Length : textEnd, false, leading: false)));
                    }
                    else if (At(markupStart, "</"))
                    {
                        // The end tag closes the innermost open element of its name; the elements inside that one stay
                        // without end tags. With no open element of that name, it closes this element anyway.
                        var endName = ReadName(markupStart + 2);
                        if (endName != start.Name && open.LastIndexOf(endName) >= 0)
                            break;
                        end = EndTag(markupStart, start.Name);
                    }
                    else if (At(markupStart, "<!--") || At(markupStart, "<?") || At(markupStart, "<![CDATA["))
                        content.Add(Misc(markupStart));
                    else
                        content.Add(Element(markupStart));
                }
                open.RemoveAt(open.Count - 1);
                if (end == null)
                {
                    var missingName = new XmlNameSyntax(Missing(SyntaxKind.XmlNameToken, ERRID.ERR_ExpectedXmlName));
                    end = new XmlElementEndTagSyntax(Missing(SyntaxKind.LessThanSlashToken, null), missingName, Missing(SyntaxKind.GreaterThanToken, null))
                        .WithDiagnostic<XmlElementEndTagSyntax>(new DiagnosticInfo(ERRID.ERR_MissingXmlEndTag));
                }
                return new XmlElementSyntax(start, content.ToArray(), end);
            }

            private XmlElementEndTagSyntax EndTag(int markup, string startName)
            {
                var lessThanSlash = Punctuation(SyntaxKind.LessThanSlashToken, markup, 2, false);
                var name = Name();
                if (name.Width > 0 && name.FullName != startName)
                    name.WithDiagnostic<XmlNameSyntax>(new DiagnosticInfo(ERRID.ERR_MismatchedXmlEndTag, "", "", startName));
                return new XmlElementEndTagSyntax(lessThanSlash, name, GreaterThan(White(position)));
            }

            /// <summary>The '&gt;' that closes a tag at <paramref name="close"/>, or a missing one.</summary>
            private PunctuationSyntax GreaterThan(int close) => close < text.Length && text[close] == '>'
                ? Punctuation(SyntaxKind.GreaterThanToken, close, 1, false)
                : Missing(SyntaxKind.GreaterThanToken, ERRID.ERR_ExpectedGreater);

            private XmlAttributeSyntax Attribute(int start)
            {
                var name = new XmlNameSyntax(Token(SyntaxKind.XmlNameToken, start, NameEnd(start), true));
                var equalsAt = White(position);
                if (equalsAt >= text.Length || text[equalsAt] != '=')
                {
                    var missingEquals = Missing(SyntaxKind.EqualsToken, ERRID.ERR_ExpectedEQ);
                    return new XmlAttributeSyntax(name, missingEquals, MissingValue(null));
                }
                var equals = Punctuation(SyntaxKind.EqualsToken, equalsAt, 1, true);
                var quoteAt = White(position);
                if (quoteAt >= text.Length || text[quoteAt] != '"' && text[quoteAt] != '\'')
                    return new XmlAttributeSyntax(name, equals, MissingValue(ERRID.ERR_StartAttributeValue));
                var quote = text[quoteAt];
                var quoteKind = quote == '"' ? SyntaxKind.DoubleQuoteToken : SyntaxKind.SingleQuoteToken;
                var startQuote = Punctuation(quoteKind, quoteAt, 1, false);
                // An unterminated value runs to the next '<'.
                var valueEnd = position;
                while (valueEnd < text.Length && text[valueEnd] != quote && text[valueEnd] != '<')
                    valueEnd++;
                var value = Token(SyntaxKind.XmlTextLiteralToken, position, valueEnd, false, leading: false);
                var endQuote = valueEnd < text.Length && text[valueEnd] == quote
                    ? Punctuation(quoteKind, valueEnd, 1, true)
                    : Missing(quoteKind, ERRID.ERR_ExpectedQuote);
                return new XmlAttributeSyntax(name, equals, new XmlStringSyntax(startQuote, value, endQuote));
            }

            private XmlStringSyntax MissingValue(ERRID? error)
            {
                var value = new XmlStringSyntax(Missing(SyntaxKind.DoubleQuoteToken, null), Missing(SyntaxKind.XmlTextLiteralToken, null), Missing(SyntaxKind.DoubleQuoteToken, null));
                return error.HasValue ? value.WithDiagnostic<XmlStringSyntax>(new DiagnosticInfo(error.Value)) : value;
            }

            /// <summary>A name right at the current position (no trivia before it), or a missing one.</summary>
            private XmlNameSyntax Name()
            {
                if (position < text.Length && IsNameStart(text[position]))
                    return new XmlNameSyntax(Token(SyntaxKind.XmlNameToken, position, NameEnd(position), true));
                return new XmlNameSyntax(Missing(SyntaxKind.XmlNameToken, ERRID.ERR_ExpectedXmlName));
            }

            /// <summary>A comment, CDATA section or processing instruction at <paramref name="markup"/>.</summary>
            private XmlNodeSyntax Misc(int markup)
            {
                if (At(markup, "<!--"))
                {
                    var children = Delimited(markup, "<!--", "-->", ERRID.ERR_ExpectedXmlEndComment);
                    return new XmlCommentSyntax((PunctuationSyntax)children[0], (SyntaxToken)children[1], (PunctuationSyntax)children[2]);
                }
                if (At(markup, "<![CDATA["))
                    return new XmlCDataSectionSyntax(Delimited(markup, "<![CDATA[", "]]>", ERRID.ERR_ExpectedXmlEndCData));
                return new XmlProcessingInstructionSyntax(Delimited(markup, "<?", "?>", ERRID.ERR_ExpectedXmlEndPI));
            }

            /// <summary>Opening delimiter, raw text, closing delimiter (missing at the end of the text when absent).</summary>
            private SyntaxNode[] Delimited(int markup, string begin, string end, ERRID missing)
            {
                var first = Punctuation(SyntaxKind.BadToken, markup, begin.Length, false);
                var close = text.IndexOf(end, position, System.StringComparison.Ordinal);
                var body = Token(SyntaxKind.XmlTextLiteralToken, position, close < 0 ? text.Length : close, false, leading: false);
                var last = close < 0 ? Missing(SyntaxKind.BadToken, missing) : Punctuation(SyntaxKind.BadToken, close, end.Length, false);
                return new SyntaxNode[] { first, body, last };
            }

            private PunctuationSyntax Punctuation(SyntaxKind kind, int start, int length, bool trailing)
            {
                var fullStart = position;
                var end = start + length;
                position = trailing ? Spaces(end) : end;
                return new PunctuationSyntax(kind, TextSpan.FromBounds(fullStart, position), TextSpan.FromBounds(start, end), text.Substring(start, length));
            }

            /// <summary>A token over [start, end), led by the trivia from the current position unless told otherwise.</summary>
            private SyntaxToken Token(SyntaxKind kind, int start, int end, bool trailing, bool leading = true)
            {
                var fullStart = leading ? position : start;
                position = trailing ? Spaces(end) : end;
                return new SyntaxToken(kind, TextSpan.FromBounds(fullStart, position), TextSpan.FromBounds(start, end), text.Substring(start, end - start));
            }

            private PunctuationSyntax Missing(SyntaxKind kind, ERRID? error)
            {
                var token = new PunctuationSyntax(kind, new TextSpan(position, 0), new TextSpan(position, 0), "");
                return error.HasValue ? token.WithDiagnostic<PunctuationSyntax>(new DiagnosticInfo(error.Value)) : token;
            }

            private string ReadName(int start) => start < text.Length && IsNameStart(text[start]) ? text.Substring(start, NameEnd(start) - start) : "";

            private int NameEnd(int start)
            {
                var end = start + 1;
                while (end < text.Length && IsNameCharacter(text[end]))
                    end++;
                return end;
            }

            private bool At(int index, string value) => string.CompareOrdinal(text, index, value, 0, value.Length) == 0;

            private int Spaces(int index)
            {
                while (index < text.Length && (text[index] == ' ' || text[index] == '\t'))
                    index++;
                return index;
            }

            private int White(int index)
            {
                while (index < text.Length && (text[index] == ' ' || text[index] == '\t' || text[index] == '\r' || text[index] == '\n'))
                    index++;
                return index;
            }

            private static bool IsNameStart(char character) => char.IsLetter(character) || character == '_' || character == ':';

            private static bool IsNameCharacter(char character) => char.IsLetterOrDigit(character) || character == '_' || character == ':' || character == '-' || character == '.';
        }
    }
}
