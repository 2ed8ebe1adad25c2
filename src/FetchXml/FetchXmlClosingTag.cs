/*
 * Works on the whole document text and a caret position, reparsing the text with
 * Microsoft.Language.Xml on every call. GetInsertion decides whether typing '>' should add a
 * closing tag. GetLineBreak builds the indented body to insert when Enter is pressed between an
 * empty element's tags. Both methods visit only elements whose span covers the caret, and share
 * private helpers that check start tags are complete and end tags match.
 */
using System;
using System.Linq;
using Microsoft.Language.Xml;

namespace BraneNia.FetchXml {
  /// <summary>
  /// Creates a conventional FetchXML element body and closing tag from complete element markup.
  /// </summary>
  internal static class FetchXmlClosingTag {
    internal static string GetInsertion(string text, int caret) {
      // The caret must follow a typed '>' that does not end "/>", since a self-closing tag needs
      // no end tag.
      if (caret <= 0 || caret > text.Length || text[caret - 1] != '>' || (caret > 1 && text[caret - 2] == '/'))
        return null;

      var root = Parser.ParseText(text).RootSyntax?.AsNode;
      if (root == null)
        return null;

      var typedCharacter = caret - 1;
      // The predicate limits descent to nodes whose full span holds the typed '>'.
      foreach (var element in root.DescendantNodesAndSelf(node => node.FullSpan.Start <= typedCharacter && typedCharacter < node.FullSpan.End).OfType<XmlElementSyntax>()) {
        var start = element.StartTag;
        if (start.GreaterThanToken.Span.End != caret || !HasCompleteStartTag(start))
          continue;

        // If an enclosing element of the same name has no end tag of its own, the end tag found
        // here is treated as belonging to that ancestor, and a new one is still returned.
        if (HasMatchingEndTag(element) && !HasUnclosedAncestorWithSameName(element))
          return null;

        return "</" + start.Name + ">";
      }

      return null;
    }

    internal static (string Text, int CursorDelta)? GetLineBreak(string text, int caret, string newline, int indentSize, int tabSize, bool useSpaces) {
      // The caret must sit exactly between '>' and '<', as in "<a>|</a>".
      if (caret <= 0 || caret >= text.Length || text[caret - 1] != '>' || text[caret] != '<')
        return null;

      var root = Parser.ParseText(text).RootSyntax?.AsNode;
      if (root == null)
        return null;

      foreach (var element in root.DescendantNodesAndSelf(node => node.FullSpan.Start < caret && caret < node.FullSpan.End).OfType<XmlElementSyntax>()) {
        // Only an empty element fits: its start tag ends and its end tag begins at the caret, and
        // both tags are complete.
        if (element.StartTag.GreaterThanToken.Span.End != caret || element.EndTag.LessThanSlashToken.SpanStart != caret || element.EndTag.GreaterThanToken.Width != 1 || !HasMatchingEndTag(element) || !HasCompleteStartTag(element.StartTag))
          continue;

        var lineStart = element.StartTag.LessThanToken.SpanStart;
        // Backs up to the start of the line holding the start tag, stopping after either
        // line-break character.
        while (lineStart > 0 && text[lineStart - 1] is not('\n' or '\r'))
          lineStart--;

        var limit = lineStart;
        var originalColumn = 0;
        while (limit < text.Length && text[limit] is ' ' or '\t') {
          // A tab advances to the next tab stop, so with tabSize 4 a prefix of two spaces and a
          // tab reaches column 4.
          originalColumn += text[limit] == '\t' ? tabSize - originalColumn % tabSize : 1;
          limit++;
        }

        var linePrefix = text.Substring(lineStart, limit - lineStart);
        var targetColumn = originalColumn + indentSize;
        // Example with tabs, tabSize 4, indentSize 4 and column 2: the target column is 6, giving
        // 6/4 − 2/4 = 1 tab plus 6 % 4 = 2 spaces; when spaces are used, or no tab stop is
        // crossed, indentSize spaces are added.
        var tabCount = useSpaces ? 0 : targetColumn / tabSize - originalColumn / tabSize;
        var spaceCount = tabCount == 0 ? indentSize : targetColumn % tabSize;
        var inner = newline + linePrefix + new string('\t', tabCount) + new string(' ', spaceCount);
        // Returns a newline plus the deeper indent, then a newline plus the original prefix before
        // the end tag; the cursor delta is the length of the first part, so the caret lands at the
        // end of the indented line.
        return (inner + newline + linePrefix, inner.Length);
      }

      return null;
    }

    /// <summary>
    /// Complete means a real '&gt;', a non-empty name, no diagnostics, and an '=' and both quotes
    /// on every attribute.
    /// </summary>
    private static bool HasCompleteStartTag(XmlElementStartTagSyntax start) => start.GreaterThanToken.Width == 1
      && !start.ContainsDiagnostics
      && start.NameNode.Width > 0
      && !start.AttributesNode.Any(attribute => attribute.Equals.Width == 0 || attribute.ValueNode.StartQuoteToken.Width == 0 || attribute.ValueNode.EndQuoteToken.Width == 0);

    /// <summary>
    /// A zero-width "&lt;/" token marks an end tag that is absent from the text.
    /// </summary>
    private static bool HasMatchingEndTag(XmlElementSyntax element)
      => element.EndTag.LessThanSlashToken.Width > 0 && element.EndTag.Name == element.Name;

    private static bool HasUnclosedAncestorWithSameName(XmlElementSyntax element) {
      for (var parent = element.ParentElement; parent != null; parent = parent.Parent)
        if (parent.AsNode is XmlElementSyntax ancestor && ancestor.Name == element.Name && !HasMatchingEndTag(ancestor))
          return true;

      return false;
    }
  }
}
