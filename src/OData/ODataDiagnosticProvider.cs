/*
 * Underlines OData errors by exporting an error-tag provider that hands out one shared tagger per
 * buffer. The tagger asks the buffer's session for an execution document, sends it to the remote
 * execution for diagnostics in the background, and reuses the pending task while the document
 * stays the same. Results that arrive after the document, snapshot or session state has moved on
 * are dropped. Accepted results are stored and announced through TagsChanged, and GetTags then
 * returns the diagnostics that intersect the requested spans.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.OData;

[Export(typeof(ITaggerProvider))]
[ContentType("BraneNia.OData")]
[TagType(typeof(IErrorTag))]
internal sealed class ODataDiagnosticProvider : ITaggerProvider {

	[Import] private ODataRunClient Execution { get; set; }

	public ITagger<T>? CreateTagger<T>(ITextBuffer buffer) where T : ITag {
		// The cast yields null when the tagger cannot serve the requested tag type.
		return ODataDiagnosticTagger.For(buffer, Execution) as ITagger<T>;
	}
}

internal sealed class ODataDiagnosticTagger : ITagger<IErrorTag> {
	private readonly object gate = new();
	private readonly ITextBuffer buffer;
	private readonly ODataRunClient execution;
	private IReadOnlyList<ODataDiagnostic> diagnostics = Array.Empty<ODataDiagnostic>();
	/// <summary>
	/// The document whose diagnostics were last requested; pending is the task loading them.
	/// </summary>
	private ODataRunDocument? requested;
	private System.Threading.Tasks.Task<ODataDiagnostic[]>? pending;
	private ODataBufferSession? session;

	private ODataDiagnosticTagger(ITextBuffer buffer, ODataRunClient execution) {
		this.buffer = buffer;
		this.execution = execution;
		// An edit re-announces the whole snapshot, which prompts GetTags and so a new request.
		buffer.Changed += (_, args) => TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(args.After, 0, args.After.Length)));
	}

	public static ODataDiagnosticTagger For(ITextBuffer buffer, ODataRunClient execution) {
		// Stored in the buffer's properties, so every caller shares one tagger and the execution
		// client from the first call is kept.
		return buffer.Properties.GetOrCreateSingletonProperty(() => new ODataDiagnosticTagger(buffer, execution));
	}

	public event EventHandler<SnapshotSpanEventArgs>? TagsChanged;

	/// <summary>
	/// Returns whatever is stored now, which is empty while a new request is still loading.
	/// </summary>
	public IReadOnlyList<ODataDiagnostic> GetDiagnostics(ITextSnapshot current) {
		RequestDiagnostics(current);
		lock (gate) {
			return diagnostics;
		}
	}

	/// <summary>
	/// Cancelling the token only abandons this wait; the load itself keeps running.
	/// </summary>
	public async System.Threading.Tasks.Task EnsureDiagnosticsAsync(ITextSnapshot current, System.Threading.CancellationToken token) {
		System.Threading.Tasks.Task<ODataDiagnostic[]>? request = RequestDiagnostics(current);
		if (request is not null) {
			await request.WithCancellation(token).ConfigureAwait(false);
		}
	}

	private System.Threading.Tasks.Task<ODataDiagnostic[]>? RequestDiagnostics(ITextSnapshot current) {
		lock (gate) {
			ODataBufferSession? currentSession = ODataBufferSession.Get(buffer);
			// When the session changes, the handler moves to the new one and requested is cleared,
			// so a new request is always issued.
			if (!ReferenceEquals(session, currentSession)) {
				if (session is not null) {
					session.VariablesChanged -= VariablesChanged;
				}
				session = currentSession;
				if (session is not null) {
					session.VariablesChanged += VariablesChanged;
				}
				requested = null;
			}
			ODataRunDocument? document = session?.GetExecutionDocument(current.GetText());
			if (document is null) {
				diagnostics = Array.Empty<ODataDiagnostic>();
				return null;
			}
			// A document equal to the last one reuses the pending task rather than asking again.
			if (requested == document) {
				return pending;
			}
			requested = document;
			diagnostics = Array.Empty<ODataDiagnostic>();
			pending = LoadDiagnosticsAsync(session!, document, current);
			// Marks the task as not awaited here; callers may still await the returned task.
			pending.Forget();
			return pending;
		}
	}

	private async System.Threading.Tasks.Task<ODataDiagnostic[]> LoadDiagnosticsAsync(
			ODataBufferSession source, ODataRunDocument document, ITextSnapshot snapshot) {
		ODataDiagnostic[] result = await source.GetRemoteExecution(execution).DiagnosticsAsync(document, System.Threading.CancellationToken.None).ConfigureAwait(false);
		lock (gate) {
			// A result is discarded if a newer document was requested, the buffer has a newer
			// snapshot, or the session no longer holds this document.
			if (requested != document || !ReferenceEquals(snapshot, buffer.CurrentSnapshot)
					|| !source.IsExecutionDocumentCurrent(document)) {
				return Array.Empty<ODataDiagnostic>();
			}
			diagnostics = result;
			// With no connection, requested is cleared so the next call requests again, and
			// TagsChanged is not raised for this result.
			if (execution.Connection is null) {
				requested = null;
				return result;
			}
		}
		TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(
			new SnapshotSpan(snapshot, 0, snapshot.Length)));
		return result;
	}

	/// <summary>
	/// A change to session variables re-announces all tags so diagnostics are fetched again.
	/// </summary>
	private void VariablesChanged(object? sender, EventArgs args) {
		ITextSnapshot current = buffer.CurrentSnapshot;
		TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(
			new SnapshotSpan(current, 0, current.Length)));
	}

	public IEnumerable<ITagSpan<IErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans) {
#pragma warning disable VSEXTPREVIEW_CODEACTIONS
		if (spans.Count == 0) {
			yield break;
		}
		// All spans in a normalized collection share one snapshot, so the first one is used for
		// every diagnostic.
		ITextSnapshot snapshot = spans[0].Snapshot;
		foreach (ODataDiagnostic diagnostic in GetDiagnostics(snapshot)) {
			SnapshotSpan span = new(snapshot, diagnostic.Start, diagnostic.Length);
			if (spans.IntersectsWith(span)) {
				yield return new TagSpan<IErrorTag>(span, new ErrorTag("syntax error", diagnostic.Message));
			}
		}
#pragma warning restore VSEXTPREVIEW_CODEACTIONS
	}
}
