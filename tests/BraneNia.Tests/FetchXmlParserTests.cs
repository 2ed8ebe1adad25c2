/*
 * Calls the FetchXML parsing helpers directly on strings and checks their results: diagnostics
 * with their offsets, the completion context at a caret, closing-tag, line-break and quote
 * insertions, and formatter edits. All positions are zero-based character offsets into the text.
 */
using BraneNia.Cli.FetchXml;
using BraneNia.FetchXml;
using Microsoft.Language.Xml;

namespace BraneNia.Tests;

/// <summary>The XML parser's behaviour as the FetchXML code reads it (through those callers).</summary>
public sealed class FetchXmlParserTests
{
    /// <summary>
    /// Renders each diagnostic as Code@Start+Length.
    /// </summary>
    private static string Codes(string text) => string.Join(",", FetchXmlDocument.Parse(text).Diagnostics.Select(diagnostic => $"{diagnostic.Code}@{diagnostic.Start}+{diagnostic.Length}"));

    [Fact]
    public void DiagnosticsOfMalformedDocuments()
    {
        // An unclosed element gets a zero-width end tag where the enclosing end tag begins.
        Assert.Equal("XML:ERR_MissingXmlEndTag@49+0,XML:ERR_ExpectedXmlName@49+0",
            Codes("<fetch>\n  <entity name=\"account\">\n    <attribute>\n  </entity>\n</fetch>"));
        // "<fetch><entity></" is 17 characters, so the span starts at the wrong name "entitx" and
        // covers its 6 characters.
        Assert.Equal("XML:ERR_MismatchedXmlEndTag@17+6", Codes("<fetch><entity></entitx></fetch>"));
        Assert.Equal("XML:ERR_ExpectedGreater@21+0,XML:ERR_MissingXmlEndTag@21+0,XML:ERR_ExpectedXmlName@21+0",
            Codes("<fetch><entity a=\"1\" </fetch>"));
        // The second root starts after "<fetch/>\n\n", at offset 10, and its 8 characters are
        // flagged.
        Assert.Equal("XML:UnexpectedContent@10+8", Codes("<fetch/>\n\n<fetch/>\n"));
        // "<fetch top=" is 11 characters; the missing value is reported as zero width at that
        // offset.
        Assert.Equal("XML:ERR_StartAttributeValue@11+0", Codes("<fetch top=\n/>"));
        // Empty text gets the FetchXML code FX001 rather than an XML code.
        Assert.Equal("FX001@0+0", Codes(""));
        // An XML declaration and a comment before the root produce no diagnostics.
        Assert.Equal("", Codes("<?xml version=\"1.0\"?>\n<!-- q -->\n<fetch>\n  <entity name=\"a\"/>\n</fetch>\n"));
    }

    [Theory]
    [InlineData("<fetch><ent|", "ElementName:ent")]
    [InlineData("<|", "ElementName:")]
    [InlineData("<fetch>\n  <|\n</fetch>", "ElementName:")]
    [InlineData("<fetch>\n  <entity |\n</fetch>", "AttributeName:")]
    [InlineData("<fetch><entity name=\"a\" |", "AttributeName:")]
    [InlineData("<fetch><entity na|me=\"a\" /></fetch>", "AttributeName:name")]
    [InlineData("<fetch><entity name=\"ac|\"></entity></fetch>", "AttributeValue:ac")]
    [InlineData("<fetch><entity name=\"ac|\n  <attribute name=\"x\"/></fetch>", "AttributeValue:ac\n  ")]
    [InlineData("<fetch>\n  <entity name=\"a\">\n  </ent|", "ClosingElementName:ent")]
    [InlineData("<fetch><entity name=\"a\"><filter><condition attribute=\"x\" operator=\"in\"><value> 1| </value></condition></filter></entity></fetch>", "ConditionValue:1")]
    [InlineData("<fetch><entity name=|", "")]
    [InlineData("<fetch><!-- </ent| --></fetch>", "")]
    public void CompletionContextAtCaret(string marked, string expected)
    {
        // The "|" marks the caret: its index becomes the caret offset and it is removed from the
        // text. The result is written as Kind:spanned text, or "" when no context is found.
        var caret = marked.IndexOf('|');
        var text = marked.Remove(caret, 1);
        var context = FetchXmlCompletionContext.Find(Parser.ParseText(text), text, caret);
        Assert.Equal(expected, context is { } found ? $"{found.Kind}:{text.Substring(found.Span.Start, found.Span.Length)}" : "");
    }

    [Fact]
    public void ClosingTagAndQuotes()
    {
        // Offset 24 is right after the ">" of the unclosed entity start tag, so its end tag is
        // offered.
        Assert.Equal("</entity>", FetchXmlClosingTag.GetInsertion("<fetch><entity name=\"a\">", 24));
        // Offset 27 is right after the entity start tag; fetch's closing tag later in the text
        // does not close entity.
        Assert.Equal("</entity>", FetchXmlClosingTag.GetInsertion("<fetch>\n  <entity name=\"a\">\n</fetch>", 27));
        // Entity is already closed, so nothing is inserted.
        Assert.Null(FetchXmlClosingTag.GetInsertion("<fetch><entity name=\"a\"></entity></fetch>", 24));
        // Offset 26 follows a self-closing "/>", so there is nothing to close.
        Assert.Null(FetchXmlClosingTag.GetInsertion("<fetch><entity name=\"a\" /></fetch>", 26));
        // At offset 17, between the start and end tags, the result puts a line with two spaces
        // between them.
        Assert.Equal(("\n  \n", 3), FetchXmlClosingTag.GetLineBreak("<entity name=\"a\"></entity>", 17, "\n", 2, 4, true));
        // Quotes are offered right after "=" when no quote follows.
        Assert.Equal(("\"\"", 1), FetchXmlAttributeQuotes.GetInsertion("<fetch><entity name=", 20));
        // At offset 20 a quote already follows, so nothing is inserted.
        Assert.Null(FetchXmlAttributeQuotes.GetInsertion("<fetch><entity name=\"a\"", 20));
    }

    [Fact]
    public void FormatterIndentsByDepthAndKeepsValues()
    {
        var text = "<fetch top=\"5\"><entity name=\"account\"><attribute name=\"name\"/><filter><condition attribute=\"statecode\" operator=\"in\"><value> 1 </value></condition></filter></entity></fetch>";
        // Arguments: the parsed tree, the text, a two-space indent unit, "\n" as the newline, a
        // span covering the whole text, and no cancellation.
        var edits = FetchXmlFormatter.Format(Parser.ParseText(text), text, "  ", "\n", new TextSpan(0, text.Length), CancellationToken.None);
        var result = text;
        // Edits are applied from last to first so that the offsets of earlier edits stay valid;
        // this relies on Format returning them in ascending order.
        foreach (var (span, replacement) in edits.AsEnumerable().Reverse())
            result = result.Remove(span.Start, span.Length).Insert(span.Start, replacement);
        // Elements are indented by depth, while the value content " 1 " keeps its spaces and
        // self-closing tags stay "/>".
        Assert.Equal("<fetch top=\"5\">\n  <entity name=\"account\">\n    <attribute name=\"name\"/>\n    <filter>\n      <condition attribute=\"statecode\" operator=\"in\">\n        <value> 1 </value>\n      </condition>\n    </filter>\n  </entity>\n</fetch>", result);
        // Formatting the formatted output yields no edits.
        Assert.Empty(FetchXmlFormatter.Format(Parser.ParseText(result), result, "  ", "\n", new TextSpan(0, result.Length), CancellationToken.None));
    }
}
