// Stand-in for the XML syntax-tree package Microsoft.Language.Xml (GuiLabs.Language.Xml, not served by the package feed).
// Only the members this repository calls, written from those callers.
namespace Microsoft.Language.Xml
{
    /// <summary>
    /// The stub has no kinds for trivia, such as WhitespaceTrivia or EndOfLineTrivia, unlike the
    /// library, where white space and line breaks are trivia of their own kinds; here that white
    /// space is only part of a token's full span.
    /// </summary>
    public enum SyntaxKind
    {
        None,
        XmlDocument,
        XmlDeclaration,
        XmlElement,
        XmlEmptyElement,
        XmlElementStartTag,
        XmlElementEndTag,
        XmlAttribute,
        XmlString,
        XmlName,
        XmlText,
        XmlComment,
        XmlCDataSection,
        XmlProcessingInstruction,
        SkippedTokensTrivia,
        LessThanToken,
        LessThanSlashToken,
        GreaterThanToken,
        SlashGreaterThanToken,
        EqualsToken,
        DoubleQuoteToken,
        SingleQuoteToken,
        XmlNameToken,
        XmlTextLiteralToken,
        BadToken,
        EndOfFileToken,
    }

    /// <summary>The parser's error ids; callers print them with ToString.</summary>
    public enum ERRID
    {
        ERR_Syntax,
        ERR_ExpectedGreater,
        ERR_ExpectedXmlName,
        ERR_ExpectedEQ,
        ERR_ExpectedQuote,
        ERR_StartAttributeValue,
        ERR_MismatchedXmlEndTag,
        ERR_MissingXmlEndTag,
        ERR_XmlEndElementNoMatchingStart,
        ERR_ExpectedXmlEndComment,
        ERR_ExpectedXmlEndCData,
        ERR_ExpectedXmlEndPI,
    }

    public sealed class DiagnosticInfo
    {
        private readonly object[] arguments;

        public DiagnosticInfo(ERRID errorId, params object[] arguments)
        {
            ErrorID = errorId;
            this.arguments = arguments;
        }

        public ERRID ErrorID { get; }

        public string GetDescription()
        {
            string format;
            switch (ErrorID)
            {
                case ERRID.ERR_ExpectedGreater: format = "'>' expected."; break;
                case ERRID.ERR_ExpectedXmlName: format = "XML name expected."; break;
                case ERRID.ERR_ExpectedEQ: format = "'=' expected."; break;
                case ERRID.ERR_ExpectedQuote: format = "Expected the closing quote of the attribute value."; break;
                case ERRID.ERR_StartAttributeValue: format = "Expected quoted XML attribute value or embedded expression."; break;
                case ERRID.ERR_MismatchedXmlEndTag: format = "End tag </{0}{1}{2}> expected."; break;
                case ERRID.ERR_MissingXmlEndTag: format = "Element is missing an end tag."; break;
                case ERRID.ERR_XmlEndElementNoMatchingStart: format = "XML end element must be preceded by a matching start element."; break;
                case ERRID.ERR_ExpectedXmlEndComment: format = "'-->' expected."; break;
                case ERRID.ERR_ExpectedXmlEndCData: format = "']]>' expected."; break;
                case ERRID.ERR_ExpectedXmlEndPI: format = "'?>' expected."; break;
                default: format = "Syntax error."; break;
            }
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, arguments);
        }

        public override string ToString() => ErrorID + ": " + GetDescription();
    }
}
