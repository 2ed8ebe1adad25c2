/*
 * Colours the query's markup by mapping parsed nodes and tokens to standard editor classification
 * names. The provider keeps one classifier per buffer. The classifier caches one parse per
 * snapshot and reports the whole new snapshot as changed after every buffer change.
 */
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace BraneNia.FetchXml
{
    [Export(typeof(IClassifierProvider))]
    [ContentType("BraneNia.FetchXmlLsp")]
    internal sealed class FetchXmlClassifierProvider : IClassifierProvider
    {
        [Import]
        internal IClassificationTypeRegistryService? ClassificationRegistry { get; set; }

        /// <summary>
        /// Stored in the buffer's properties, so every request for a buffer gets the same
        /// classifier and cache.
        /// </summary>
        public IClassifier GetClassifier(ITextBuffer buffer) =>
            buffer.Properties.GetOrCreateSingletonProperty(()
                => new FetchXmlClassifier(buffer, ClassificationRegistry!));
    }

    internal sealed class FetchXmlClassifier : IClassifier
    {
        private readonly IClassificationTypeRegistryService registry;
        private readonly object gate = new object();
        private ITextSnapshot? snapshot;
        private XmlDocumentSyntax? document;

        internal FetchXmlClassifier(ITextBuffer buffer, IClassificationTypeRegistryService registry)
        {
            this.registry = registry;
            // The whole snapshot is reported, not just the edited range, since an edit such as
            // opening a comment can recolour text far from it.
            buffer.Changed += (_, change) => ClassificationChanged?.Invoke(this,
                new ClassificationChangedEventArgs(new SnapshotSpan(change.After, 0, change.After.Length)));
        }

        public event EventHandler<ClassificationChangedEventArgs>? ClassificationChanged;

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var result = new List<ClassificationSpan>();
            if (span.IsEmpty)
                return result;
            var start = span.Start.Position;
            var end = span.End.Position;
            var parsed = GetDocument(span.Snapshot);

            // Comments, strings, names and declarations are yielded but not entered, so each is
            // coloured as one span rather than through its inner tokens.
            foreach (var node in parsed.DescendantNodesAndTokens(
                new TextSpan(start, span.Length),
                node => node is not (XmlCommentSyntax or XmlStringSyntax or XmlNameSyntax or XmlDeclarationSyntax)))
            {
                // Names inside an attribute are coloured as attribute names and other names as
                // element names; among bare tokens only text literals and tag punctuation get a
                // colour.
                string? name = node switch
                {
                    XmlCommentSyntax => "comment",
                    XmlStringSyntax => "string",
                    XmlDeclarationSyntax => "preprocessor keyword",
                    XmlNameSyntax when node.Parent is XmlAttributeSyntax => "markup attribute",
                    XmlNameSyntax => "markup node",
                    _ => node.Kind switch
                    {
                        SyntaxKind.XmlTextLiteralToken => "literal",
                        SyntaxKind.LessThanToken or SyntaxKind.LessThanSlashToken or SyntaxKind.GreaterThanToken
                            or SyntaxKind.SlashGreaterThanToken or SyntaxKind.EqualsToken => "operator",
                        _ => null
                    }
                };
                if (name is null)
                    continue;
                var nodeSpan = node.Span;
                // Clips each node to the requested span, as with a long comment that starts before
                // it; nothing is added if no overlap remains.
                var begin = Math.Max(start, nodeSpan.Start);
                var finish = Math.Min(end, nodeSpan.End);
                if (begin < finish)
                    result.Add(new ClassificationSpan(
                        new SnapshotSpan(span.Snapshot, begin, finish - begin),
                        registry.GetClassificationType(name)));
            }
            return result;
        }

        private XmlDocumentSyntax GetDocument(ITextSnapshot current)
        {
            // The lock keeps the cached snapshot and document paired when spans are requested
            // concurrently.
            lock (gate)
            {
                if (snapshot != current)
                {
                    document = Parser.ParseText(current.GetText());
                    snapshot = current;
                }
                return document!;
            }
        }
    }
}
