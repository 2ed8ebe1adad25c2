// Stand-in for the XML syntax-tree package Microsoft.Language.Xml (GuiLabs.Language.Xml, not served by the package feed).
// Only the members this repository calls, written from those callers.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Language.Xml
{
    /// <summary>
    /// The library's IXmlElement also offers members such as Value, Parent, Elements and
    /// Attributes, but in this stub it has only Name, so code typed against it can read nothing
    /// else.
    /// </summary>
    public interface IXmlElement
    {
        string Name { get; }
    }

    /// <summary>An element as seen by its callers, whether it has a body or closes itself.</summary>
    public interface IXmlElementSyntax
    {
        string Name { get; }
        XmlNameSyntax NameNode { get; }
        /// <summary>The nearest enclosing element; null for the root.</summary>
        IXmlElementSyntax Parent { get; }
        /// <summary>Direct child elements in document order.</summary>
        IEnumerable<IXmlElementSyntax> Elements { get; }
        IEnumerable<XmlAttributeSyntax> Attributes { get; }
        /// <summary>The first attribute with this unprefixed name (ordinal), or null.</summary>
        XmlAttributeSyntax GetAttribute(string localName);
        XmlNodeSyntax AsNode { get; }
    }

    public abstract class XmlNodeSyntax : SyntaxNode
    {
        internal XmlNodeSyntax(SyntaxKind kind, SyntaxNode[] children) : base(kind, children)
        {
        }
    }

    public sealed class XmlDocumentSyntax : XmlNodeSyntax
    {
        internal XmlDocumentSyntax(SyntaxNode[] children, IXmlElementSyntax root, SkippedTokensTriviaSyntax skipped, SyntaxToken eof)
            : base(SyntaxKind.XmlDocument, children)
        {
            RootSyntax = root;
            SkippedTokens = skipped;
            Eof = eof;
        }

        /// <summary>The document's element, or null when it has none.</summary>
        public IXmlElementSyntax RootSyntax { get; }
        public IXmlElement Root => RootSyntax as IXmlElement;
        /// <summary>Everything after the root element that is not a comment, processing instruction or white space.</summary>
        public SkippedTokensTriviaSyntax SkippedTokens { get; }
        public SyntaxToken Eof { get; }
    }

    public sealed class XmlNameSyntax : XmlNodeSyntax
    {
        internal XmlNameSyntax(SyntaxToken name) : base(SyntaxKind.XmlName, new SyntaxNode[] { name })
            => FullName = name.Text;

        /// <summary>prefix:local as written; empty when the name is missing.</summary>
        public string FullName { get; }
    }

    public sealed class XmlStringSyntax : XmlNodeSyntax
    {
        internal XmlStringSyntax(PunctuationSyntax start, SyntaxToken text, PunctuationSyntax end)
            : base(SyntaxKind.XmlString, new SyntaxNode[] { start, text, end })
        {
            StartQuoteToken = start;
            TextToken = text;
            EndQuoteToken = end;
        }

        public PunctuationSyntax StartQuoteToken { get; }
        internal SyntaxToken TextToken { get; }
        public PunctuationSyntax EndQuoteToken { get; }
    }

    public sealed class XmlAttributeSyntax : XmlNodeSyntax
    {
        internal XmlAttributeSyntax(XmlNameSyntax name, PunctuationSyntax equals, XmlStringSyntax value)
            : base(SyntaxKind.XmlAttribute, new SyntaxNode[] { name, equals, value })
        {
            NameNode = name;
            Equals = equals;
            ValueNode = value;
        }

        public XmlNameSyntax NameNode { get; }
        public new PunctuationSyntax Equals { get; }
        public XmlStringSyntax ValueNode { get; }

        /// <summary>The text between the quotes, line breaks and tabs read as spaces.</summary>
        public string Value => ValueNode.TextToken.Text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
    }

    public sealed class XmlElementStartTagSyntax : XmlNodeSyntax
    {
        internal XmlElementStartTagSyntax(PunctuationSyntax lessThan, XmlNameSyntax name, SyntaxNode[] attributesAndSkipped, PunctuationSyntax greaterThan)
            : base(SyntaxKind.XmlElementStartTag, Tag(lessThan, name, attributesAndSkipped, greaterThan))
        {
            LessThanToken = lessThan;
            NameNode = name;
            AttributesNode = new SyntaxList<XmlAttributeSyntax>(attributesAndSkipped.OfType<XmlAttributeSyntax>().ToArray());
            GreaterThanToken = greaterThan;
        }

        internal static SyntaxNode[] Tag(SyntaxNode open, SyntaxNode name, SyntaxNode[] middle, SyntaxNode close)
            => new[] { open, name }.Concat(middle).Concat(new[] { close }).ToArray();

        public PunctuationSyntax LessThanToken { get; }
        public XmlNameSyntax NameNode { get; }
        public string Name => NameNode.FullName;
        public SyntaxList<XmlAttributeSyntax> AttributesNode { get; }
        public PunctuationSyntax GreaterThanToken { get; }
    }

    public sealed class XmlElementEndTagSyntax : XmlNodeSyntax
    {
        internal XmlElementEndTagSyntax(PunctuationSyntax lessThanSlash, XmlNameSyntax name, PunctuationSyntax greaterThan)
            : base(SyntaxKind.XmlElementEndTag, new SyntaxNode[] { lessThanSlash, name, greaterThan })
        {
            LessThanSlashToken = lessThanSlash;
            NameNode = name;
            GreaterThanToken = greaterThan;
        }

        public PunctuationSyntax LessThanSlashToken { get; }
        public XmlNameSyntax NameNode { get; }
        public string Name => NameNode.FullName;
        public PunctuationSyntax GreaterThanToken { get; }
    }

    public sealed class XmlElementSyntax : XmlNodeSyntax, IXmlElementSyntax, IXmlElement
    {
        internal XmlElementSyntax(XmlElementStartTagSyntax start, SyntaxNode[] content, XmlElementEndTagSyntax end)
            : base(SyntaxKind.XmlElement, new SyntaxNode[] { start }.Concat(content).Concat(new SyntaxNode[] { end }).ToArray())
        {
            StartTag = start;
            Content = new SyntaxList<SyntaxNode>(content);
            EndTag = end;
        }

        public XmlElementStartTagSyntax StartTag { get; }
        public SyntaxList<SyntaxNode> Content { get; }
        /// <summary>Never null: a missing end tag is made of zero-width tokens.</summary>
        public XmlElementEndTagSyntax EndTag { get; }
        public string Name => StartTag.Name;
        public XmlNameSyntax NameNode => StartTag.NameNode;
        public IEnumerable<XmlAttributeSyntax> Attributes => StartTag.AttributesNode;
        public IEnumerable<IXmlElementSyntax> Elements => Content.OfType<IXmlElementSyntax>();
        IXmlElementSyntax IXmlElementSyntax.Parent => ParentElement;
        public XmlAttributeSyntax GetAttribute(string localName) => Attributes.FirstOrDefault(attribute => attribute.NameNode.FullName == localName);
        public XmlNodeSyntax AsNode => this;
    }

    public sealed class XmlEmptyElementSyntax : XmlNodeSyntax, IXmlElementSyntax, IXmlElement
    {
        internal XmlEmptyElementSyntax(PunctuationSyntax lessThan, XmlNameSyntax name, SyntaxNode[] attributesAndSkipped, PunctuationSyntax slashGreaterThan)
            : base(SyntaxKind.XmlEmptyElement, XmlElementStartTagSyntax.Tag(lessThan, name, attributesAndSkipped, slashGreaterThan))
        {
            LessThanToken = lessThan;
            NameNode = name;
            AttributesNode = new SyntaxList<XmlAttributeSyntax>(attributesAndSkipped.OfType<XmlAttributeSyntax>().ToArray());
            SlashGreaterThanToken = slashGreaterThan;
        }

        public PunctuationSyntax LessThanToken { get; }
        public XmlNameSyntax NameNode { get; }
        public SyntaxList<XmlAttributeSyntax> AttributesNode { get; }
        public PunctuationSyntax SlashGreaterThanToken { get; }
        public string Name => NameNode.FullName;
        public IEnumerable<XmlAttributeSyntax> Attributes => AttributesNode;
        public IEnumerable<IXmlElementSyntax> Elements => Enumerable.Empty<IXmlElementSyntax>();
        IXmlElementSyntax IXmlElementSyntax.Parent => ParentElement;
        public XmlAttributeSyntax GetAttribute(string localName) => Attributes.FirstOrDefault(attribute => attribute.NameNode.FullName == localName);
        public XmlNodeSyntax AsNode => this;
    }

    /// <summary>Character data holding at least one character other than white space.</summary>
    public sealed class XmlTextSyntax : XmlNodeSyntax
    {
        internal XmlTextSyntax(SyntaxToken text) : base(SyntaxKind.XmlText, new SyntaxNode[] { text })
        {
        }
    }

    public sealed class XmlCommentSyntax : XmlNodeSyntax
    {
        internal XmlCommentSyntax(PunctuationSyntax begin, SyntaxToken text, PunctuationSyntax end)
            : base(SyntaxKind.XmlComment, new SyntaxNode[] { begin, text, end })
        {
            BeginComment = begin;
            EndComment = end;
        }

        public PunctuationSyntax BeginComment { get; }
        public PunctuationSyntax EndComment { get; }
    }

    public sealed class XmlCDataSectionSyntax : XmlNodeSyntax
    {
        internal XmlCDataSectionSyntax(SyntaxNode[] children) : base(SyntaxKind.XmlCDataSection, children)
        {
        }
    }

    public sealed class XmlProcessingInstructionSyntax : XmlNodeSyntax
    {
        internal XmlProcessingInstructionSyntax(SyntaxNode[] children) : base(SyntaxKind.XmlProcessingInstruction, children)
        {
        }
    }

    /// <summary>The &lt;?xml …?&gt; declaration at the start of a document.</summary>
    public sealed class XmlDeclarationSyntax : XmlNodeSyntax
    {
        internal XmlDeclarationSyntax(SyntaxNode[] children) : base(SyntaxKind.XmlDeclaration, children)
        {
        }
    }
}
