// Stand-in for the XML syntax-tree package Microsoft.Language.Xml (GuiLabs.Language.Xml, not served by the package feed).
// Only the members this repository calls, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Language.Xml
{
    /// <summary>
    /// An immutable node of a full-fidelity tree: the tokens' full spans cover the text without gaps. A node's Span
    /// leaves out the leading trivia of its first token and the trailing trivia of its last token.
    /// </summary>
    public abstract class SyntaxNode
    {
        private static readonly DiagnosticInfo[] NoDiagnostics = new DiagnosticInfo[0];
        private readonly SyntaxNode[] children;
        private DiagnosticInfo[] diagnostics = NoDiagnostics;

        internal SyntaxNode(SyntaxKind kind, SyntaxNode[] children)
        {
            Kind = kind;
            this.children = children;
            foreach (var child in children)
                child.Parent = this;
            if (children.Length > 0)
            {
                FullSpan = TextSpan.FromBounds(children[0].FullSpan.Start, children[children.Length - 1].FullSpan.End);
                Span = TextSpan.FromBounds(children[0].SpanStart, children[children.Length - 1].Span.End);
            }
        }

        /// <summary>For tokens, whose spans are given.</summary>
        internal SyntaxNode(SyntaxKind kind, TextSpan fullSpan, TextSpan span)
        {
            Kind = kind;
            children = new SyntaxNode[0];
            FullSpan = fullSpan;
            Span = span;
        }

        public SyntaxKind Kind { get; }
        public SyntaxNode Parent { get; private set; }
        public TextSpan FullSpan { get; }
        public TextSpan Span { get; }
        public int SpanStart => Span.Start;
        public int Width => Span.Length;
        public int FullWidth => FullSpan.Length;
        public IEnumerable<SyntaxNode> ChildNodes => children;

        /// <summary>The nearest enclosing element, or null at the document level.</summary>
        public IXmlElementSyntax ParentElement
        {
            get
            {
                for (var node = Parent; node != null; node = node.Parent)
                    if (node is IXmlElementSyntax element)
                        return element;
                return null;
            }
        }

        public bool ContainsDiagnostics
        {
            get
            {
                if (diagnostics.Length > 0)
                    return true;
                foreach (var child in children)
                    if (child.ContainsDiagnostics)
                        return true;
                return false;
            }
        }

        /// <summary>The node's own diagnostics, not its descendants'.</summary>
        public DiagnosticInfo[] GetDiagnostics() => diagnostics;

        internal T WithDiagnostic<T>(DiagnosticInfo diagnostic) where T : SyntaxNode
        {
            var list = new List<DiagnosticInfo>(diagnostics) { diagnostic };
            diagnostics = list.ToArray();
            return (T)this;
        }

        public IEnumerable<SyntaxNode> DescendantNodes() => Walk(false, null, null);
        public IEnumerable<SyntaxNode> DescendantNodes(TextSpan span) => Walk(false, span, null);
        public IEnumerable<SyntaxNode> DescendantNodes(Func<SyntaxNode, bool> descendIntoChildren) => Walk(false, null, descendIntoChildren);
        public IEnumerable<SyntaxNode> DescendantNodesAndSelf(Func<SyntaxNode, bool> descendIntoChildren = null) => Walk(true, null, descendIntoChildren);
        public IEnumerable<SyntaxNode> DescendantNodesAndTokens(TextSpan span, Func<SyntaxNode, bool> descendIntoChildren = null) => Walk(false, span, descendIntoChildren);

        /// <summary>Skipped text is kept as nodes of the tree, so walking it needs nothing more.</summary>
        public IEnumerable<SyntaxNode> DescendantNodesAndTokensAndSelf(bool descendIntoTrivia = false) => Walk(true, null, null);

        /// <summary>
        /// Prefix document order. The function decides whether to go into a node's children (it is asked for this
        /// node too); a span keeps only nodes whose full span overlaps or touches it.
        /// </summary>
        private IEnumerable<SyntaxNode> Walk(bool includeSelf, TextSpan? span, Func<SyntaxNode, bool> descend)
        {
            if (includeSelf)
                yield return this;
            if (descend != null && !descend(this))
                yield break;
            var stack = new Stack<IEnumerator<SyntaxNode>>();
            stack.Push(((IEnumerable<SyntaxNode>)children).GetEnumerator());
            while (stack.Count > 0)
            {
                var current = stack.Peek();
                if (!current.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                var node = current.Current;
                if (span.HasValue && !node.FullSpan.OverlapsOrTouches(span.Value))
                    continue;
                yield return node;
                if (node.children.Length > 0 && (descend == null || descend(node)))
                    stack.Push(((IEnumerable<SyntaxNode>)node.children).GetEnumerator());
            }
        }

        public override string ToString() => Kind + " " + FullSpan;
    }

    /// <summary>A leaf: its text, with the trivia (white space) before and after it inside its full span.</summary>
    public class SyntaxToken : SyntaxNode
    {
        internal SyntaxToken(SyntaxKind kind, TextSpan fullSpan, TextSpan span, string text)
            : base(kind, fullSpan, span) => Text = text;

        public string Text { get; }
    }

    public sealed class PunctuationSyntax : SyntaxToken
    {
        internal PunctuationSyntax(SyntaxKind kind, TextSpan fullSpan, TextSpan span, string text)
            : base(kind, fullSpan, span, text)
        {
        }
    }

    /// <summary>Text the parser could not place: content after the root, or stray characters.</summary>
    public sealed class SkippedTokensTriviaSyntax : SyntaxNode
    {
        internal SkippedTokensTriviaSyntax(SyntaxToken token) : base(SyntaxKind.SkippedTokensTrivia, new SyntaxNode[] { token })
        {
        }
    }

    /// <summary>A read-only list of child nodes of one kind.</summary>
    public sealed class SyntaxList<T> : IReadOnlyList<T> where T : SyntaxNode
    {
        private readonly T[] items;

        internal SyntaxList(T[] items) => this.items = items;

        public int Count => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
