/*
 * Computes whitespace edits that put each element and comment on its own line, indented by its
 * depth. Top-level children are handled first. Elements are then taken from a stack, each pushing
 * its structural children one level deeper, so edits arrive out of order and are sorted by start
 * at the end. Only gaps made entirely of spaces, tabs and line breaks are replaced, and only when
 * they differ from the wanted text.
 */
using Microsoft.Language.Xml;

namespace BraneNia.Cli.FetchXml;

/// <summary>Formats FetchXML documents with depth-derived reusable whitespace.</summary>
internal static class FetchXmlFormatter
{
   /// <summary>Calculates value-preserving edits from the represented structure.</summary>
internal static List<(TextSpan Span, string Text)> Format(XmlDocumentSyntax document,
                                                          string source,
                                                          string indent,
                                                          string newline,
                                                          TextSpan selection,
                                                          CancellationToken token)
{
   var edits = new List<(TextSpan Span, string Text)>();
   if (document.RootSyntax is not { } root) return edits;

   var pending = new Stack<(XmlElementSyntax Element, int Depth)>();
   // lineIndents[d] is the newline followed by d indents, grown on demand and reused.
   var lineIndents = new List<string> { newline };

   bool IsStructural(SyntaxNode node)
      => node is XmlElementSyntax or XmlEmptyElementSyntax or XmlCommentSyntax
         or { Kind: SyntaxKind.XmlProcessingInstruction };

   void AddEdit(int start, int end, int depth, bool leading = false)
   {
      // Gaps ending at or beyond the selection end are left alone.
      if (end >= selection.End || end < start
          || !IsWhitespace(start, end))
         return;
      var clipped = false;
      // A gap starting before the selection is cut to the selection start only when the selection
      // begins right after a line break and no break lies between it and the gap end. The edit
      // then writes the indent without the newline: depth 1 with a two-space indent writes two
      // spaces.
      if (start < selection.Start)
      {
         if (selection.Start > end) return;
         var lineBreak = source[selection.Start - 1];
         if (lineBreak is not ('\r' or '\n')
             || source.AsSpan(selection.Start, end - selection.Start).IndexOfAny('\r', '\n') >= 0)
            return;
         start = selection.Start;
         clipped = true;
      }
      while (lineIndents.Count <= depth)
         lineIndents.Add(lineIndents[^1] + indent);
      // Whitespace before the first top-level node is removed.
      var replacement = leading
         ? ""
         : lineIndents[depth];
      var expected = clipped && !leading
         ? replacement[newline.Length..]
         : replacement;
      if (!source.AsSpan(start, end - start).SequenceEqual(expected.AsSpan()))
         edits.Add((new(start, end - start), clipped ? expected : replacement));
   }

   bool IsSignificantText(SyntaxNode node)
      => !IsStructural(node)
         ? !IsWhitespace(node.SpanStart, node.Span.End)
         : false;

   bool IsWhitespace(int start, int end)
   {
      foreach (var character in source.AsSpan(start, end - start))
         if (character is not (' ' or '\t' or '\r' or '\n'))
            return false;
      return true;
   }

   var previousEnd = 0;
   foreach (var child in document.ChildNodes)
   {
      if (child.Span.Length == 0 || IsWhitespace(child.SpanStart, child.Span.End)) continue;
      AddEdit(previousEnd, child.SpanStart, 0, previousEnd == 0);
      previousEnd = child.Span.End;
      if (child is XmlElementSyntax childElement)
         pending.Push((childElement, 0));
   }

   while (pending.TryPop(out var item))
   {
      token.ThrowIfCancellationRequested();
      var (element, depth) = item;
      // Value and param elements, elements with xml:space="preserve", and elements holding
      // non-whitespace text keep their inner layout. Their children are never pushed, so their
      // descendants keep theirs too.
      if (element.Name is "value" or "param"
          || element.Attributes.Any(attribute => attribute
                                              .NameNode.FullName
                                             == "xml:space"
                                          && attribute.Value == "preserve")
          || element.Content.Any(node => IsSignificantText(node))) continue;

      var elementEnd = element.StartTag.GreaterThanToken.Span.End;
      previousEnd = elementEnd;
      foreach (var content in element.Content)
      {
         if (!IsStructural(content)) continue;
         AddEdit(previousEnd, content.SpanStart, depth + 1);
         previousEnd = content.Span.End;
         if (content is XmlElementSyntax nested)
            pending.Push((nested, depth + 1));
      }
      // The end tag moves to the element's own depth only when the element had structural content,
      // so <a></a> stays as written.
      if (previousEnd != elementEnd)
         AddEdit(previousEnd, element.EndTag.LessThanSlashToken.SpanStart, depth);
   }
   edits.Sort((left, right) => left.Span.Start.CompareTo(right.Span.Start));
   return edits;
}
}
