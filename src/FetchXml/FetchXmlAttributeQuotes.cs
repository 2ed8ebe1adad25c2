/*
 * Finds the attribute whose '=' ends at the caret and, if it has no value yet, offers a pair of
 * double quotes with the cursor placed between them.
 */
using System.Linq;
using Microsoft.Language.Xml;

namespace BraneNia.FetchXml {
  /// <summary>
  /// Completes a FetchXML attribute after its assignment operator has been typed.
  /// </summary>
  internal static class FetchXmlAttributeQuotes {
    internal static (string Text, int CursorOffset)? GetInsertion(string text, int caret) {
      // A zero-width value node means no value was typed; offset 1 puts the caret inside the
      // quotes.
      return FindAttribute(text, caret) is { ValueNode.Width: 0 } ? ("\"\"", 1) : null;
    }

    internal static XmlAttributeSyntax FindAttribute(string text, int afterEquals) {
      if (afterEquals <= 0 || afterEquals > text.Length || text[afterEquals - 1] != '=')
        return null;

      return Parser.ParseText(text).DescendantNodes(new TextSpan(afterEquals - 1, 1)).OfType<XmlAttributeSyntax>()
        .FirstOrDefault(attribute => attribute.NameNode.Width > 0 && attribute.Equals.Width == 1 && attribute.Equals.Span.End == afterEquals);
    }
  }
}
