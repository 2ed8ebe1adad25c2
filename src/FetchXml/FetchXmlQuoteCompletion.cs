/*
 * Decides whether a typed quote in a FetchXML document gets an automatic closing quote, accepting
 * only quotes that open an attribute value. The surrounding XML is parsed to find the attribute at
 * the quote. A shared, stateless context then lets the user type over the inserted closing quote.
 */
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace BraneNia.FetchXml;

/// <summary>
/// Skips over the closing quote that auto-pairing inserted when converging attribute quotes.
/// </summary>
[Export(typeof(IBraceCompletionContextProvider))]
[ContentType("BraneNia.FetchXmlLsp")]
[BracePair('"', '"', SupportsAutoSurround = false)]
[BracePair('\'', '\'', SupportsAutoSurround = false)]
internal sealed class FetchXmlQuoteCompletion : IBraceCompletionContextProvider
{
    public bool TryCreateContext(ITextView textView, SnapshotPoint openingPoint, char openingBrace, char closingBrace, out IBraceCompletionContext? context)
    {
        context = null;
        var snapshot = openingPoint.Snapshot;
        var quotePosition = openingPoint.Position;
        var valueStart = quotePosition;
        // Skips whitespace backward, so both a="…" and a = "…" reach the equals sign.
        while (valueStart > 0 && char.IsWhiteSpace(snapshot[valueStart - 1]))
            valueStart--;
        // A quote not directly after '=' (ignoring whitespace) is not an attribute value, for
        // example one in text content.
        if (valueStart == 0 || snapshot[valueStart - 1] != '=')
            return false;

        XmlAttributeSyntax? attribute = FetchXmlAttributeQuotes.FindAttribute(snapshot.GetText(), valueStart);
        if (attribute is null)
            return false;

        var stringValue = attribute.ValueNode;
        // If the value already has an opening quote, pairing is allowed only when that quote is
        // the one just typed and no closing quote exists yet; otherwise a second closing quote
        // would be inserted.
        bool hasOpeningQuote = stringValue.StartQuoteToken.Width > 0;
        if (hasOpeningQuote
            && (stringValue.StartQuoteToken.SpanStart != quotePosition
                || stringValue.EndQuoteToken.Width > 0))
            return false;

        context = AttributeQuotes.Instance;
        return true;
    }

    /// <summary>
    /// Carries no per-session state, so one instance serves every session; over-typing moves the
    /// caret past the auto-inserted closing quote.
    /// </summary>
    private sealed class AttributeQuotes : IBraceCompletionContext
    {
        internal static readonly AttributeQuotes Instance = new();
        public void Start(IBraceCompletionSession session) { }
        public void Finish(IBraceCompletionSession session) { }
        public void OnReturn(IBraceCompletionSession session) { }
        public bool AllowOverType(IBraceCompletionSession session) => true;
    }
}
