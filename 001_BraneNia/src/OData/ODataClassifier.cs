using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

namespace BraneNia.OData;

#pragma warning disable VSEXTPREVIEW_CODEACTIONS

internal sealed class ODataClassifier : IClassifier {

	private readonly Dictionary<ODataSyntaxKind, IClassificationType> types;
	private readonly object gate = new();
	private ITextSnapshot? cachedSnapshot;
	private IReadOnlyList<ODataSyntaxSpan> cachedSpans = [];

	public ODataClassifier(ITextBuffer buffer, IClassificationTypeRegistryService registry) {
		types = new Dictionary<ODataSyntaxKind, IClassificationType>() {
			[ODataSyntaxKind.Annotation] = registry.GetClassificationType(PredefinedClassificationTypeNames.PreprocessorKeyword),
			[ODataSyntaxKind.Comment] = registry.GetClassificationType(PredefinedClassificationTypeNames.Comment),
			[ODataSyntaxKind.HttpRequest] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.HttpMethod] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.HttpProtocol] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.HttpHeaderName] = registry.GetClassificationType(PredefinedClassificationTypeNames.SymbolDefinition),
			[ODataSyntaxKind.HttpHeaderValue] = registry.GetClassificationType(PredefinedClassificationTypeNames.MarkupAttribute),
			[ODataSyntaxKind.HttpBody] = registry.GetClassificationType(PredefinedClassificationTypeNames.MarkupNode),
			[ODataSyntaxKind.Text] = registry.GetClassificationType(PredefinedClassificationTypeNames.Text),
			[ODataSyntaxKind.Type] = registry.GetClassificationType(PredefinedClassificationTypeNames.Type),
			[ODataSyntaxKind.Keyword] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.Literal] = registry.GetClassificationType(PredefinedClassificationTypeNames.Literal),
			[ODataSyntaxKind.JsonProperty] = registry.GetClassificationType("JSON Property Name")
				?? registry.GetClassificationType("json - property name")
				?? registry.GetClassificationType(PredefinedClassificationTypeNames.MarkupAttribute),
			[ODataSyntaxKind.String] = registry.GetClassificationType(PredefinedClassificationTypeNames.String),
			[ODataSyntaxKind.StringEscape] = registry.GetClassificationType("string escape character") 
				?? registry.GetClassificationType(PredefinedClassificationTypeNames.String),
			[ODataSyntaxKind.Number] = registry.GetClassificationType(PredefinedClassificationTypeNames.Number),
			[ODataSyntaxKind.ODataOption] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.ODataOptionValue] = registry.GetClassificationType(PredefinedClassificationTypeNames.Operator),
			[ODataSyntaxKind.ODataEntity] = registry.GetClassificationType(PredefinedClassificationTypeNames.Type),
			[ODataSyntaxKind.ODataFunction] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.ODataFunctionAttribute] = registry.GetClassificationType(PredefinedClassificationTypeNames.MarkupAttribute),
			[ODataSyntaxKind.ODataFunctionValue] = registry.GetClassificationType(PredefinedClassificationTypeNames.String),
			[ODataSyntaxKind.ODataGuid] = registry.GetClassificationType(PredefinedClassificationTypeNames.Number),
			[ODataSyntaxKind.FetchXml] = registry.GetClassificationType(PredefinedClassificationTypeNames.Keyword),
			[ODataSyntaxKind.FetchXmlAttribute] = registry.GetClassificationType(PredefinedClassificationTypeNames.Operator),
		};
		buffer.Changed += Changed;
	}

	public event EventHandler<ClassificationChangedEventArgs>? ClassificationChanged;

	private void Changed(object sender, TextContentChangedEventArgs e) {
		lock (gate) {
			cachedSnapshot = null;
			cachedSpans = [];
		}
		ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(new SnapshotSpan(e.After, 0, e.After.Length)));
	}

	public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span) {
		List<ClassificationSpan> result = new();
		if (span.Length == 0) {
			return result;
		}
		IReadOnlyList<ODataSyntaxSpan> spans;
		lock (gate) {
			if (!ReferenceEquals(cachedSnapshot, span.Snapshot)) {
				cachedSpans = ODataSyntax.Scan(span.Snapshot.GetText(), true);
				cachedSnapshot = span.Snapshot;
			}
			spans = cachedSpans;
		}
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

		for (int index = lower; index < spans.Count && spans[index].Start < span.End.Position; index++) {
			ODataSyntaxSpan source = spans[index];
			int start = Math.Max(source.Start, span.Start.Position);
			int end = Math.Min(source.End, span.End.Position);
			result.Add(new ClassificationSpan(new SnapshotSpan(span.Snapshot, start, end - start), types[source.Kind]));
		}
		return result;
	}

}
