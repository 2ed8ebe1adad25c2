/*
 * Keeps one version of an editor's query text with its parsed syntax and a table of line starts,
 * and answers editor requests against that text. Every request comes in through TryGetOffset,
 * which turns a line and character into a text offset. Results go back out through PositionAt or
 * ToRange, which turn offsets into lines and characters that never point inside a line break.
 * Completion and hover both find the token under the cursor with FetchXmlCompletionContext.Find
 * and then choose grammar or metadata answers by the token's kind. The last published diagnostics
 * list is the only field written after construction.
 */
using static BraneNia.Cli.FetchXml.FetchXmlLanguageServer;
using Range = BraneNia.Cli.FetchXml.FetchXmlLanguageServer.Range;
using Microsoft.Language.Xml;
using System.Linq;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml;

/// <summary>Holds immutable document state and converts stable offsets to editor coordinates.</summary>
internal sealed class FetchXmlEditorDocument(int version, string text)
{
   private string text = text;
   /// <summary>
   /// Offsets where each line begins. Index 0 is always 0, and a \r\n, a lone \r or a lone \n each
   /// start a new line, so the array length is the line count.
   /// </summary>
   private readonly int[] lineStarts = GetLineStarts(text);
   /// <summary>
   /// Null until the first UpdateDiagnostics call, so the first call always reports a change, even
   /// with an empty list.
   /// </summary>
   private IReadOnlyList<Diagnostic>? publishedDiagnostics;

   internal int Version { get; } = version;

   /// <summary>Gets the parsed immutable syntax snapshot.</summary>
   internal FetchXmlDocument Document { get; } = FetchXmlDocument.Parse(text);

   /// <summary>Determines whether an entity or link-entity names the given table.</summary>
   internal bool ReferencesTable(string name)
      => Document.Root.DescendantNodes()
                      .OfType<IXmlElementSyntax>()
                      .Any(element => element.Name is "entity" or "link-entity"
                                      && element.GetAttribute("name")?.Value == name);

   /// <summary>Remembers whether diagnostics changed since their last publication.</summary>
   internal bool UpdateDiagnostics(IReadOnlyList<Diagnostic> diagnostics)
   {
      // Compares element by element using Diagnostic's default equality. A list equal to the
      // stored one returns false and leaves the stored list in place.
      if (publishedDiagnostics is not null
          && publishedDiagnostics.SequenceEqual(diagnostics)) return false;
      publishedDiagnostics = diagnostics;
      return true;
   }

   /// <summary>Converts a syntax offset to a zero-based editor position.</summary>
   internal Position PositionAt(int offset)
   {
      var line = Array.BinarySearch(lineStarts, offset);
      if (line < 0) line = ~line - 1;
      // Clamping to the line end keeps an offset inside a line break on that line's last column.
      // Offset 2 in the example above becomes column 1, not 2.
      return new(line, Math.Min(offset, GetLineEnd(line)) - lineStarts[line]);
   }

   /// <summary>Builds Dataverse suggestions for the active grammar slot.</summary>
   internal CompletionItem[] Complete(Position position, FetchXmlMetadataBinding? metadata = null)
   {
      if (!TryGetOffset(position, out var offset))
         return [];
      if (FetchXmlCompletionContext.Find(Document.Root, text, offset) is not { } context) return [];

      // The prefix is only the part of the token left of the cursor, while the replace range
      // covers the whole token. Accepting a suggestion therefore also overwrites the rest of the
      // token after the cursor.
      var prefix = text.AsSpan(context.Span.Start, offset - context.Span.Start);
      var range = new Range(PositionAt(context.Span.Start),
                            PositionAt(context.Span.End));
      // Inside a closing tag the only candidate is the open element's own name, inserted together
      // with the closing >.
      if (context.Kind == FetchXmlCompletionKind.ClosingElementName)
      {
         var element = context.Element.NameNode.FullName;
         return element.AsSpan().StartsWith(prefix, StringComparison.Ordinal)
            ? [new(element, CompletionItemKind.Class, new(range, element + ">"))]
            : [];
      }
      // && binds tighter than ||, so this branch takes every ConditionValue context and, among
      // attribute values, only a condition's value attribute. Without metadata or choices it
      // returns nothing rather than falling through to grammar values.
      if (context.Kind == FetchXmlCompletionKind.ConditionValue
          || context.Kind == FetchXmlCompletionKind.AttributeValue
             && context.AttributeName == "value"
             && context.Element?.Name == "condition")
      {
         if (metadata?.GetConditionChoices(Document.Root, context) is not { } choices)
            return [];
         // Here the choices object does the prefix filtering itself, unlike the other branches.
         return choices.Complete(prefix, default)
            .Select(item => new CompletionItem(item.Name,
                                              CompletionItemKind.Value,
                                              new(range, item.NewText),
                                              Detail: item.Detail,
                                              FilterText: item.FilterText,
                                              Data: new DataverseCompletionData("number")))
            .ToArray();
      }
      // Metadata values replace grammar values whenever CompleteValue returns a list, even an
      // empty one. Only a null result falls through to the grammar.
      if (context.Kind == FetchXmlCompletionKind.AttributeValue
          && metadata?.CompleteValue(Document.Root, context, prefix.ToString())
             is { } metadataValues)
      {
         var completions = new List<CompletionItem>();
         // Preferred candidates come first, then names in ordinal order. The 0 or 1 SortText
         // prefix keeps that order when the client re-sorts: a preferred "name" sorts as "0name",
         // ahead of "1accountid".
         foreach (var suggestion in metadataValues
                     .OrderByDescending(candidate => candidate.Preferred)
                     .ThenBy(candidate => candidate.Name, StringComparer.Ordinal))
            if (suggestion.Name.AsSpan().StartsWith(prefix, StringComparison.Ordinal))
               completions.Add(new(suggestion.Name,
                                   CompletionItemKind.Value,
                                   new(range, suggestion.Name),
                                   Detail: suggestion.Detail,
                                   SortText: (suggestion.Preferred ? "0" : "1")
                                             + suggestion.Name,
                                   Data: suggestion.Symbol is null
                                      ? null
                                      : new DataverseCompletionData(suggestion.Symbol)));
         return [.. completions];
      }
      // ClosingElementName and ConditionValue never reach here, because both return above, and any
      // other kind not listed throws. For AttributeName, names already on the element are left
      // out, except the one starting at this token, so retyping an existing attribute still offers
      // its own name.
      var (values, kind) = context.Kind switch
      {
         FetchXmlCompletionKind.ElementName
            => (FetchXmlGrammar.GetChildNames(context.Element.Parent, context.Element),
                CompletionItemKind.Class),
         FetchXmlCompletionKind.AttributeName
            => (FetchXmlGrammar.GetAttributeNames(context.Element.NameNode.FullName)
                             .Where(candidate => !context.Element.Attributes.Any(
                                attribute => attribute.NameNode.SpanStart != context.Span.Start
                                             && attribute.NameNode.FullName == candidate)),
                CompletionItemKind.Property),
         FetchXmlCompletionKind.AttributeValue => (FetchXmlGrammar.GetAttributeValues(
                context.Element,
                context.AttributeName),
            CompletionItemKind.Value),
         _ => throw new InvalidOperationException()
      };
      var grammarCompletions = new List<CompletionItem>();
      // Prefix matching is ordinal, so it is case-sensitive.
      foreach (var value in values)
         if (value.AsSpan().StartsWith(prefix, StringComparison.Ordinal))
            grammarCompletions.Add(new(value, kind, new(range, value)));
      return [.. grammarCompletions];
   }

   /// <summary>Builds indentation edits for the whole document or the selected range.</summary>
   internal TextEdit[] Format(FormattingOptions options, Range? range,
                              CancellationToken token)
   {
      // Only the first diagnostic is checked. When its code starts with XML:, formatting is
      // skipped entirely.
      if (Document.Diagnostics.Count > 0 && Document.Diagnostics[0].Code.StartsWith("XML:", StringComparison.Ordinal))
         return [];
      var start = 0;
      var end = text.Length;
      // A selection that is empty, reversed or outside the text yields no edits.
      if (range is { } selected)
         if (!TryGetOffset(selected.Start, out start) || !TryGetOffset(selected.End, out end) || start >= end)
            return [];
      // Newlines the formatter writes copy the first line's break, for example \r\n in a CRLF
      // text. A one-line text falls back to the platform newline.
      var firstLineEnd = GetLineEnd(0);
      var newline = lineStarts.Length > 1
                          ? text[firstLineEnd..lineStarts[1]]
                          : Environment.NewLine;
      // Tab size is clamped to 1 through 16, so 0 gives one space and 40 gives sixteen.
      var indent = options.InsertSpaces ? new string(' ', Math.Clamp(options.TabSize, 1, 16)) : "\t";
      // The selection is passed as a span of offsets, and each returned span is mapped back to
      // lines and characters.
      return [.. FetchXmlFormatter.Format(Document.Root, text, indent, newline,
                                          new(start, end - start), token)
                                        .Select(edit => new TextEdit(ToRange(edit.Span),
                                                                     edit.Text))];
   }

   /// <summary>Returns an explanation for a table, column, or operator under the position.</summary>
   internal HoverResult? Hover(Position position, Func<FetchXmlMetadataBinding?> bindMetadata)
   {
      // Unlike completion, a cursor right after the token (offset equal to the span end) gets no
      // hover.
      if (!TryGetOffset(position, out var offset)
          || FetchXmlCompletionContext.Find(Document.Root, text, offset)
             is not { } context
          || offset >= context.Span.End) return null;
      // On an entity or link-entity tag name, on its attribute names, or on its name value, the
      // hover describes the table. Metadata is bound only when a branch actually needs it.
      if (context.Element.Name
            is "entity" or "link-entity"
          && (context.Kind == FetchXmlCompletionKind.ElementName
              || context.Kind == FetchXmlCompletionKind.AttributeName
              || context.Kind == FetchXmlCompletionKind.AttributeValue
                 && context.AttributeName == "name"))
      {
         var metadata = bindMetadata();
         var tableValue = metadata?.DescribeTable(context.Element);
         return tableValue is null ? null : new(ToRange(context.Span), new("plaintext", tableValue));
      }
      if (context.Kind != FetchXmlCompletionKind.AttributeValue)
         return null;
      // The operator hover explains the attribute's full value, not just the part left of the
      // cursor. Column hovers cover link-entity from and to, attribute's name, and the attribute
      // of order or condition.
      var value = context.Element.Name switch
      {
         "condition" when context.AttributeName == "operator"
            => context.Element.GetAttribute("operator")?.Value
               is { } operatorValue
                  ? FetchXmlGrammar.ExplainOperator(operatorValue)
                  : null,
         "link-entity" when context.AttributeName is "from" or "to"
            => bindMetadata()?.DescribeColumn(Document.Root, context),
         "attribute" when context.AttributeName == "name"
            => bindMetadata()?.DescribeColumn(Document.Root, context),
         "order" or "condition" when context.AttributeName == "attribute"
            => bindMetadata()?.DescribeColumn(Document.Root, context),
         _ => null
      };
      return value is null ? null : new(ToRange(context.Span), new("plaintext", value));
   }

   private Range ToRange(TextSpan span) => new(PositionAt(span.Start), PositionAt(span.End));

   private bool TryGetOffset(Position position, out int offset)
   {
      offset = 0;
      // Characters may run up to the line end but not into the line break. A position past a
      // line's end is rejected rather than clamped.
      if (position.Line < 0 || position.Line >= lineStarts.Length || position.Character < 0 || position.Character > GetLineEnd(position.Line) - lineStarts[position.Line]) return false;
      offset = lineStarts[position.Line] + position.Character;
      return true;
   }

   /// <summary>Computes FetchXML folding ranges wherever a multi-line element or comment exists.</summary>
   internal FoldingRange[] Fold()
   {
      var ranges = new List<FoldingRange>();
      foreach (var node in Document.Root.DescendantNodes())
      {
         // Elements whose end tag name differs from the start tag are skipped, as are zero-width
         // delimiters. Comments are the only ranges given a kind.
         var (delimiter, kind) = node switch
         {
            XmlElementSyntax { EndTag.Name: var name } element when name == element.Name
               => ((PunctuationSyntax?)element.EndTag.GreaterThanToken, (string?)null),
            XmlEmptyElementSyntax element
               => (element.SlashGreaterThanToken, null),
            XmlCommentSyntax comment
               => (comment.EndComment, "comment"),
            _ => (null, null)
         };
         if (delimiter is null || delimiter.Width <= 0) continue;
         var startLine = PositionAt(node.SpanStart).Line;
         var endLine = PositionAt(delimiter.Span.End).Line;
         // Only nodes spanning at least two lines fold, from their start line to the line of their
         // closing delimiter.
         if (startLine < endLine) ranges.Add(new(startLine, endLine, kind));
      }
      return [.. ranges];
   }

   /// <summary>
   /// Returns the offset of the line's break, stepping back over both characters of a \r\n. The
   /// last line ends at the text length.
   /// </summary>
   private int GetLineEnd(int line)
   {
      if (line + 1 == lineStarts.Length) return text.Length;
      var end = lineStarts[line + 1] - 1;
      return text[end] == '\n' && end > lineStarts[line] && text[end - 1] == '\r'
         ? end - 1 : end;
   }

   private static int[] GetLineStarts(string text)
   {
      var starts = new List<int> { 0 };
      for (var offset = 0; offset < text.Length; offset++)
      {
         // A \r\n is stepped over as one break, so it adds a single start after the \n.
         if (text[offset] == '\r' && offset + 1 < text.Length && text[offset + 1] == '\n') offset++;
         if (text[offset] is '\n' or '\r') starts.Add(offset + 1);
      }
      return [.. starts];
   }

}
