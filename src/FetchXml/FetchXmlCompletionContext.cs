/*
 * Works out, from a parsed query, its text and a caret offset, which kind of completion fits at
 * the caret and which span a chosen item would replace. Find first checks for a closing tag typed
 * after "</". Otherwise it walks the nodes touching the caret. Start tags go to a local helper
 * that picks element name, attribute name or attribute value, and text inside a condition's value
 * element goes to its own helper. ContainsSessionStart later decides whether an open session still
 * belongs to the context found.
 */
using Microsoft.Language.Xml;
using System;
namespace BraneNia.FetchXml
{
    internal readonly struct FetchXmlCompletionContext
    {
        public FetchXmlCompletionContext(IXmlElementSyntax element, TextSpan span, FetchXmlCompletionKind kind, string? attributeName = null)
        {
            Element = element;
            Span = span;
            Kind = kind;
            AttributeName = attributeName;
        }

        internal IXmlElementSyntax Element { get; }
        internal TextSpan Span { get; }
        internal FetchXmlCompletionKind Kind { get; }
        /// <summary>
        /// Set only for attribute values, where it holds the edited attribute's full name.
        /// </summary>
        internal string? AttributeName { get; }

        internal static FetchXmlCompletionContext? Find(XmlDocumentSyntax document, string text, int offset)
        {
            if (document.RootSyntax?.AsNode is not XmlNodeSyntax root)
                return null;

            // Backs up over name characters so that in "</ent" with the caret after "t", nameStart
            // lands on "e" and "</" sits just before it.
            var nameStart = offset;
            while (nameStart > 0 && IsNameCharacter(text[nameStart - 1]))
                nameStart--;
            if (nameStart >= 2 && text[nameStart - 2] == '<' && text[nameStart - 1] == '/')
                return FindClosingTag(root, text, nameStart, offset);

            // Touches includes both ends, so a caret just after a tag or name still counts as
            // inside it.
            foreach (var node in root.DescendantNodesAndSelf(node => Touches(node.FullSpan, offset)))
            {
                if (node is XmlElementSyntax element)
                {
                    if (Contains(element.StartTag.LessThanToken, element.StartTag.GreaterThanToken))
                        return FromTag(element);
                    if (element.Name == "value"
                        && element.ParentElement?.Name == "condition"
                        && FindConditionValue(element, text, offset) is { } value)
                        return value;
                }
                if (node is XmlEmptyElementSyntax empty
                    && Contains(empty.LessThanToken, empty.SlashGreaterThanToken))
                    return FromTag(empty);
            }
            return null;

            // Needs a real opening token and the caret between its end and the start of the
            // closing token.
            bool Contains(SyntaxNode opening, SyntaxNode closing) =>
                opening.Width > 0 && opening.Span.End <= offset && offset <= closing.SpanStart;

            FetchXmlCompletionContext? FromTag(IXmlElementSyntax element)
            {
                var name = element.NameNode.Span;
                if (Touches(name, offset))
                    return new FetchXmlCompletionContext(element, name,
                        FetchXmlCompletionKind.ElementName);
                // Not touching the name and not past it means the caret is before the name.
                if (offset <= name.End)
                    return null;

                var attributeName = new TextSpan(offset, 0);
                foreach (var attribute in element.Attributes)
                {
                    var value = attribute.ValueNode;
                    if (value.StartQuoteToken.Width > 0)
                    {
                        var start = value.StartQuoteToken.Span.End;
                        var end = value.EndQuoteToken.SpanStart;
                        if (start <= offset && offset <= end)
                            return new FetchXmlCompletionContext(element, TextSpan.FromBounds(start, end),
                                FetchXmlCompletionKind.AttributeValue, attribute.NameNode.FullName);
                    }

                    // A touched name is kept rather than returned, so a later attribute's value
                    // can still match; from the '=' through an unfinished value no list fits.
                    if (Touches(attribute.NameNode.Span, offset))
                        attributeName = attribute.NameNode.Span;
                    else if (attribute.Equals.Width > 0 && offset >= attribute.Equals.SpanStart
                        && (offset < attribute.Span.End || value.EndQuoteToken.Width == 0 && offset == attribute.Span.End))
                        return null;
                }

                // offset is past the name end here, so offset - 1 is valid; a new attribute name
                // needs whitespace before the caret and gets an empty span, as in `<attribute
                // name="a" |`.
                return attributeName.Length > 0 || char.IsWhiteSpace(text[offset - 1])
                    ? new FetchXmlCompletionContext(element, attributeName, FetchXmlCompletionKind.AttributeName)
                    : null;
            }
        }

        private static FetchXmlCompletionContext? FindConditionValue(XmlElementSyntax element, string text, int caret)
        {
            var start = element.StartTag.GreaterThanToken.Span.End;
            var end = element.EndTag.LessThanSlashToken.SpanStart;
            if (element.StartTag.GreaterThanToken.Width == 0 || caret < start || caret > end)
                return null;
            // A line break or angle bracket means the content is not one plain line, so nothing is
            // offered.
            for (var index = start; index < end; index++)
            {
                switch (text[index])
                {
                    case '\r':
                    case '\n':
                    case '<':
                    case '>':
                        return null;
                }
            }
            // Trims spaces and tabs without crossing the caret: `<value>  ab|</value>` gives the
            // span "ab", and a caret in the leading spaces keeps start at the caret.
            while (start < caret && text[start] is '\t' or ' ')
                start++;
            while (end > caret && text[end - 1] is '\t' or ' ')
                end--;
            return new FetchXmlCompletionContext(element, TextSpan.FromBounds(start, end),
                FetchXmlCompletionKind.ConditionValue);
        }

        private static FetchXmlCompletionContext? FindClosingTag(XmlNodeSyntax root, string text, int nameStart, int caret)
        {
            var start = nameStart - 2;
            XmlElementSyntax? current = null;
            foreach (var node in root.DescendantNodesAndSelf(node => Touches(node.FullSpan, start)))
            {
                // A "</" inside a comment, CDATA section or processing instruction is not a
                // closing tag.
                if (node.SpanStart <= start && start < node.Span.End
                    && node.Kind is SyntaxKind.XmlComment or SyntaxKind.XmlCDataSection or SyntaxKind.XmlProcessingInstruction)
                    return null;
                if (node is XmlElementSyntax element)
                {
                    var tag = element.StartTag;
                    if (tag.LessThanToken.SpanStart < start && start <= tag.GreaterThanToken.SpanStart)
                        return null;
                    var openTag = tag.GreaterThanToken.Span;
                    // Keeps the last element whose start tag ends before the "</" and that is
                    // unclosed or closes at or after it; children come after parents, so this is
                    // the innermost enclosing one.
                    if (tag.GreaterThanToken.Width > 0 && openTag.End <= start
                        && (element.EndTag.LessThanSlashToken.Width == 0
                            || start <= element.EndTag.LessThanSlashToken.SpanStart))
                        current = element;
                }
            }
            if (current is null || current.NameNode.Width == 0)
                return null;

            // Extends the span over the rest of the name and, past spaces or tabs, a '>':
            // `</ent|ity >` gives "entity >", so the whole tail is replaced.
            var nameEnd = caret;
            while (nameEnd < text.Length && IsNameCharacter(text[nameEnd]))
                nameEnd++;
            var cursor = nameEnd;
            while (cursor < text.Length && text[cursor] is '\t' or ' ')
                cursor++;
            if (cursor < text.Length && text[cursor] == '>')
                nameEnd = cursor + 1;
            return new FetchXmlCompletionContext(current, TextSpan.FromBounds(nameStart, nameEnd),
                FetchXmlCompletionKind.ClosingElementName);
        }

        private static bool IsNameCharacter(char character) =>
            char.IsLetterOrDigit(character) || character is '.' or ':' or '_' or '-';

        internal bool ContainsSessionStart(string text, int sessionStart, int caret)
        {
            if (sessionStart >= Span.Start && sessionStart <= caret)
                return true;
            // A closing-name session may also have started on the '<' or '/' of "</".
            if (Kind == FetchXmlCompletionKind.ClosingElementName)
                return sessionStart >= Span.Start - 2 && sessionStart < Span.Start;
            // Otherwise the session must start one character before the span, on the character
            // that opens that kind: '<', whitespace, a quote, or the value's '>'.
            if (sessionStart < 0 || sessionStart != Span.Start - 1)
                return false;
            return Kind switch
            {
                FetchXmlCompletionKind.ElementName => text[sessionStart] == '<',
                FetchXmlCompletionKind.AttributeName => char.IsWhiteSpace(text[sessionStart]),
                FetchXmlCompletionKind.AttributeValue => text[sessionStart] is '"' or '\'',
                FetchXmlCompletionKind.ConditionValue => text[sessionStart] == '>',
                _ => false,
            };
        }

        private static bool Touches(TextSpan span, int offset) =>
            span.Start <= offset && offset <= span.End;
    }
}
