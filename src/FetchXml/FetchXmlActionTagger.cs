/*
 * Puts a Run button above each <fetch> element of the document, as an inter-line adornment. A click runs
 * that element's text, as it is at the time of the click, in the view's results margin. The elements are
 * found with the error-tolerant XML parser, once per snapshot; every edit asks for the tags again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using BraneNia.FetchXml.Margin;
using BraneNia.Shell.Controls;

namespace BraneNia.FetchXml
{
	internal sealed class FetchXmlActionTagger : ITagger<InterLineAdornmentTag>
	{
		private readonly ITextView view;
		private readonly BrowserMargin margin;
		private (ITextSnapshot Snapshot, List<Span> Fetches) parsed;

		public FetchXmlActionTagger(ITextView view, BrowserMargin margin)
		{
			this.view = view;
			this.margin = margin;
			view.TextBuffer.Changed += OnChanged;
			view.Closed += (_, _) => view.TextBuffer.Changed -= OnChanged;
		}

		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

		public IEnumerable<ITagSpan<InterLineAdornmentTag>> GetTags(NormalizedSnapshotSpanCollection spans)
		{
			if (spans.Count == 0)
				yield break;
			var snapshot = spans[0].Snapshot;
			foreach (var fetch in FindFetches(snapshot))
			{
				if (!spans.Any(span => span.Start.Position <= fetch.Start && fetch.Start <= span.End.Position))
					continue;
				// Each tag makes its own button, since one WPF element can stand in one place only.
				yield return new TagSpan<InterLineAdornmentTag>(new SnapshotSpan(snapshot, fetch.Start, 0), new InterLineAdornmentTag(
					(_, _, position) => CreateRunButton(position), true, 24, HorizontalPositioningMode.TextRelative, 0));
			}
		}

		private UIElement CreateRunButton(SnapshotPoint position)
		{
			var button = EditorToolbarButton.IconButton();
			EditorToolbarButton.SetIconButtonAction(button, KnownMonikers.Run, "Run FetchXML query");
			button.HorizontalAlignment = HorizontalAlignment.Left;
			button.Click += async (_, _) =>
			{
				var snapshot = view.TextSnapshot;
				int point = position.TranslateTo(snapshot, PointTrackingMode.Positive).Position;
				var fetch = FindFetches(snapshot).FirstOrDefault(span => span.End > point);
				if (fetch.Length > 0)
					await margin.RunAsync(snapshot.GetText(fetch));
			};
			return button;
		}

		/// <summary>The &lt;fetch&gt; elements in document order; one inside another is part of the outer one.</summary>
		private List<Span> FindFetches(ITextSnapshot snapshot)
		{
			if (parsed.Snapshot == snapshot)
				return parsed.Fetches;
			var fetches = Parser.ParseText(snapshot.GetText())
				.DescendantNodes(node => node is not IXmlElementSyntax { Name: "fetch" }).OfType<IXmlElementSyntax>()
				.Where(element => element.Name == "fetch")
				.Select(element => new Span(element.AsNode.Span.Start, element.AsNode.Span.Length));
			parsed = (snapshot, fetches.ToList());
			return parsed.Fetches;
		}

		private void OnChanged(object sender, TextContentChangedEventArgs e) =>
			TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(e.After, 0, e.After.Length)));
	}
}
