/*
 * Colours OData request text in the editor by scanning the whole snapshot into syntax spans and
 * mapping each span's kind to a Visual Studio classification type. The scan result is cached
 * against one snapshot under a lock. A buffer edit clears that cache and reports the whole new
 * snapshot as changed, so the next request triggers a fresh scan. Each request then uses a binary
 * search to find the first cached span that reaches the requested range and clips every
 * overlapping span to that range.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

namespace BraneNia.OData;

#pragma warning disable VSEXTPREVIEW_CODEACTIONS

internal sealed class ODataClassifier : IClassifier {

	/// <summary>
	/// Every kind the scanner can emit needs an entry here, because the lookup when building
	/// classification spans uses the indexer and throws KeyNotFoundException for a missing kind.
	/// </summary>
	private readonly Dictionary<ODataSyntaxKind, IClassificationType> types;
	/// <summary>
	/// Guards cachedSnapshot and cachedSpans so they are always read and replaced as a pair.
	/// </summary>
	private readonly object gate = new();
	private ITextSnapshot? cachedSnapshot;
	private IReadOnlyList<ODataSyntaxSpan> cachedSpans = [];

	public ODataClassifier(ITextBuffer buffer, IClassificationTypeRegistryService registry) {
		// The registry returns null for names that are not registered, so each ?? chain falls back
		// to the next name and ends on a predefined type.
		types = new Dictionary<ODataSyntaxKind, IClassificationType>() {
			[ODataSyntaxKind.Heading] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.Comment] = registry.GetClassificationType(PredefinedClassificationTypeNames.Comment),
			[ODataSyntaxKind.NameDirective] = registry.GetClassificationType(PredefinedClassificationTypeNames.PreprocessorKeyword),
			[ODataSyntaxKind.IfDirective] = registry.GetClassificationType(PredefinedClassificationTypeNames.PreprocessorKeyword),
			[ODataSyntaxKind.AssertDirective] = registry.GetClassificationType(PredefinedClassificationTypeNames.PreprocessorKeyword),
			[ODataSyntaxKind.VariableDeclaration] = registry.GetClassificationType(PredefinedClassificationTypeNames.SymbolDefinition),
			[ODataSyntaxKind.VariableReference] = registry.GetClassificationType(PredefinedClassificationTypeNames.SymbolReference),
			[ODataSyntaxKind.HttpMethod] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.RequestTarget] = registry.GetClassificationType(PredefinedClassificationTypeNames.Text),
			[ODataSyntaxKind.HttpVersion] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.HeaderName] = registry.GetClassificationType(PredefinedClassificationTypeNames.SymbolDefinition),
			[ODataSyntaxKind.HeaderValue] = registry.GetClassificationType(PredefinedClassificationTypeNames.MarkupAttribute),
			[ODataSyntaxKind.JsonProperty] = registry.GetClassificationType("JSON Property Name")
				?? registry.GetClassificationType("json - property name")
				?? registry.GetClassificationType(PredefinedClassificationTypeNames.MarkupAttribute),
			[ODataSyntaxKind.JsonString] = registry.GetClassificationType(PredefinedClassificationTypeNames.String),
			[ODataSyntaxKind.JsonEscape] = registry.GetClassificationType("string escape character") 
				?? registry.GetClassificationType(PredefinedClassificationTypeNames.String),
			[ODataSyntaxKind.JsonNumber] = registry.GetClassificationType(PredefinedClassificationTypeNames.Number),
			[ODataSyntaxKind.JsonKeyword] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.JsonPunctuation] = registry.GetClassificationType(PredefinedClassificationTypeNames.Operator),
			[ODataSyntaxKind.UrlPath] = registry.GetClassificationType(PredefinedClassificationTypeNames.Type),
			[ODataSyntaxKind.UrlKeyword] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.UrlFunction] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.UrlString] = registry.GetClassificationType(PredefinedClassificationTypeNames.String),
			[ODataSyntaxKind.UrlNumber] = registry.GetClassificationType(PredefinedClassificationTypeNames.Number),
			[ODataSyntaxKind.UrlOperator] = registry.GetClassificationType(PredefinedClassificationTypeNames.Operator),
			[ODataSyntaxKind.UrlPunctuation] = registry.GetClassificationType(PredefinedClassificationTypeNames.Operator),
		};
		buffer.Changed += Changed;
	}

	public event EventHandler<ClassificationChangedEventArgs>? ClassificationChanged;

	/// <summary>
	/// Clearing the cache here means an edit never leaves spans from an older snapshot paired with
	/// a newer one.
	/// </summary>
	private void Changed(object sender, TextContentChangedEventArgs e) {
		lock (gate) {
			cachedSnapshot = null;
			cachedSpans = [];
		}
		// The next request rescans the entire text, so the whole new snapshot is reported rather
		// than only the edited region.
		ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(new SnapshotSpan(e.After, 0, e.After.Length)));
	}

	public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span) {
		List<ClassificationSpan> result = new();
		// An empty request returns an empty list without scanning.
		if (span.Length == 0) {
			return result;
		}
		IReadOnlyList<ODataSyntaxSpan> spans;
		lock (gate) {
			// Snapshots are compared by reference, so each snapshot is scanned at most once while
			// it stays cached.
			if (!ReferenceEquals(cachedSnapshot, span.Snapshot)) {
				cachedSpans = ODataSyntax.Scan(span.Snapshot.GetText(), true);
				cachedSnapshot = span.Snapshot;
			}
			// The list is taken into a local so the search below runs outside the lock; a
			// concurrent edit replaces the field but not this list.
			spans = cachedSpans;
		}
		// Lower-bound search for the first span whose End is past the request start, which relies
		// on span ends ascending. For example, with spans [0,5), [5,9) and [12,20) and a request
		// starting at 9, middle 1 has End 9 ≤ 9 so lower becomes 2, then middle 2 has End 20 so
		// upper becomes 2, giving index 2.
		int lower = 0;
		int upper = spans.Count;
		while (lower < upper) {
			int middle = lower + (upper - lower) / 2;
			ODataSyntaxSpan candidate = spans[middle];
			if (candidate.End <= span.Start.Position) {
				lower = middle + 1;
			}
			else {
				upper = middle;
			}
		}

		// Stops at the first span starting at or after the request end. Each span is clipped, so
		// source [12,20) with request [9,15) yields start 12, end 15, length 3.
		for (int index = lower; index < spans.Count && spans[index].Start < span.End.Position; index++) {
			ODataSyntaxSpan source = spans[index];
			int start = Math.Max(source.Start, span.Start.Position);
			int end = Math.Min(source.End, span.End.Position);
			result.Add(new ClassificationSpan(new SnapshotSpan(span.Snapshot, start, end - start), types[source.Kind]));
		}
		return result;
	}

}
