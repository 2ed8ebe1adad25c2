/*
 * The light bulb's OData reference fixes: a reference that the server's referenceDiagnostics found
 * misspelt becomes the one close name it suggests, and a document variable `@name = value` moves
 * into the selected environment's profile in odata-client.env.json. Each fix is one undo step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Threading;
using BraneNia.Environments;

namespace BraneNia.OData;

/// <summary>
/// Offers light-bulb actions for one buffer. Replacement fixes come from the diagnostic tagger, and
/// move fixes come from parsed declarations. HasSuggestedActionsAsync refreshes both the
/// diagnostics and the cached profile, which later synchronous GetSuggestedActions calls then read.
/// </summary>
internal sealed class ODataSuggestedActions : ISuggestedActionsSource {
	private readonly ITextBuffer buffer;
	private readonly IEnvironmentSelection environments;
	private readonly ITextBufferUndoManagerProvider undoManagers;
	private readonly ODataDiagnosticTagger diagnostics;
	/// <summary>
	/// Name of the selected environment as of the last HasSuggestedActionsAsync call, or null when
	/// none is valid; while it is null, no move actions are offered.
	/// </summary>
	private string profile;

	public ODataSuggestedActions(ITextBuffer buffer, IEnvironmentSelection environments,
			ITextBufferUndoManagerProvider undoManagers, ODataRunClient client) {
		this.buffer = buffer;
		this.environments = environments;
		this.undoManagers = undoManagers;
		// The TagsChanged subscription lets the light bulb requery when diagnostics change;
		// Dispose removes it.
		diagnostics = ODataDiagnosticTagger.For(buffer, client);
		diagnostics.TagsChanged += DiagnosticsChanged;
	}

	public event EventHandler<EventArgs> SuggestedActionsChanged;

	public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories,
			SnapshotSpan range, CancellationToken cancellationToken) {
		// Both awaits must finish before Actions runs, because Actions reads the diagnostics and
		// the profile field synchronously.
		await diagnostics.EnsureDiagnosticsAsync(range.Snapshot, cancellationToken).ConfigureAwait(false);
		DataverseEnvironment selected = await environments.GetSelectedEnvironmentAsync().ConfigureAwait(false);
		profile = selected is { IsValid: true } ? selected.Name : null;
		return Actions(range).Any();
	}

	public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories,
			SnapshotSpan range, CancellationToken cancellationToken) {
		ISuggestedAction[] actions = Actions(range).ToArray();
		// An empty result yields no set at all, rather than an empty CodeFix set.
		return actions.Length == 0 ? [] : [new SuggestedActionSet(PredefinedSuggestedActionCategoryNames.CodeFix, actions)];
	}

	private IEnumerable<ISuggestedAction> Actions(SnapshotSpan range) {
		ITextSnapshot snapshot = range.Snapshot;
		foreach (ODataDiagnostic diagnostic in diagnostics.GetDiagnostics(snapshot)) {
			// Diagnostics whose end lies past the snapshot are skipped, so a stale offset cannot
			// build an out-of-range span; only diagnostics touching the requested range become
			// fixes.
			if (diagnostic.Replacement is { } replacement && diagnostic.Start + diagnostic.Length <= snapshot.Length
					&& range.IntersectsWith(new Span(diagnostic.Start, diagnostic.Length))) {
				string title = "Change to '" + replacement + "'";
				SnapshotSpan span = new(snapshot, diagnostic.Start, diagnostic.Length);
				// The span is bound to this snapshot, and Apply ignores it once the buffer has
				// moved on.
				yield return new Fix(title, () => Apply(title, span, replacement));
			}
		}
		// Move fixes need a saved document path and a valid profile; without either, only
		// replacement fixes are returned.
		string path = ODataBufferSession.Get(buffer)?.SavedDocumentPath;
		// A local copy is captured by the lambda, so a later query that changes the field does not
		// change an action already built.
		string target = profile;
		if (path is null || target is null) {
			yield break;
		}
		var declarations = new List<(int Line, string Name)>();
		// Request declarations are skipped; the reported line number is passed straight to
		// GetLineFromLineNumber.
		ODataDocument.Parse(snapshot.GetText(), onDeclaration: (line, _, name, isRequest) => {
			if (!isRequest) {
				declarations.Add((line, name));
			}
		});
		foreach ((int number, string name) in declarations) {
			ITextSnapshotLine line = snapshot.GetLineFromLineNumber(number);
			if (range.IntersectsWith(line.Extent)) {
				string text = line.GetText();
				// The value is everything after the first '=', trimmed, so '@top = 10' gives '10'.
				// With no '=', IndexOf returns -1 and the whole line is taken.
				string value = text.Substring(text.IndexOf('=') + 1).Trim();
				string title = "Move '" + name + "' to odata-client.env.json (" + target + ")";
				yield return new Fix(title, () => {
					ODataEnvironmentFileUpdate update = ODataEnvironmentFile.MoveVariable(path, target, name, value);
					// The declaration line and its line break are deleted only when the file now
					// holds the variable, including when it was already present. Any other outcome
					// leaves the document untouched and shows the error on the status bar.
					if (update.Kind is ODataEnvironmentFileUpdateKind.Updated or ODataEnvironmentFileUpdateKind.AlreadyPresent) {
						Apply(title, line.ExtentIncludingLineBreak, "");
					} else {
						VS.StatusBar.ShowMessageAsync(update.Error).Forget();
					}
				});
			}
		}
	}

	private void Apply(string title, SnapshotSpan span, string text) {
		// An edit built for an older snapshot would hit stale offsets, so the action does nothing
		// once the buffer has changed.
		if (span.Snapshot != buffer.CurrentSnapshot) {
			return;
		}
		using ITextUndoTransaction transaction = undoManagers.GetTextBufferUndoManager(buffer).TextBufferUndoHistory.CreateTransaction(title);
		using ITextEdit edit = buffer.CreateEdit();
		edit.Replace(span, text);
		edit.Apply();
		// Complete runs only after Apply succeeds; if Apply throws, the transaction is disposed
		// without being completed.
		transaction.Complete();
	}

	private void DiagnosticsChanged(object sender, SnapshotSpanEventArgs args) {
		SuggestedActionsChanged?.Invoke(this, EventArgs.Empty);
	}

	public bool TryGetTelemetryId(out Guid telemetryId) {
		telemetryId = Guid.Empty;
		return false;
	}

	public void Dispose() {
		diagnostics.TagsChanged -= DiagnosticsChanged;
	}

	/// <summary>
	/// Bare action with no nested sets, preview or icon; invoking it just runs the captured
	/// delegate.
	/// </summary>
	private sealed class Fix(string title, Action invoke) : ISuggestedAction {
		public string DisplayText => title;
		public bool HasActionSets => false;
		public bool HasPreview => false;
		public ImageMoniker IconMoniker => default;
		public string IconAutomationText => null;
		public string InputGestureText => null;
		public Task<IEnumerable<SuggestedActionSet>?> GetActionSetsAsync(CancellationToken cancellationToken) =>
			Task.FromResult<IEnumerable<SuggestedActionSet>?>(null);
		public Task<object?> GetPreviewAsync(CancellationToken cancellationToken) => Task.FromResult<object?>(null);
		public void Invoke(CancellationToken cancellationToken) => invoke();
		public bool TryGetTelemetryId(out Guid telemetryId) {
			telemetryId = Guid.Empty;
			return false;
		}
		public void Dispose() {
		}
	}
}
