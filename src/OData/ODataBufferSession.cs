/*
 * Keeps one shared state object per text buffer. It tracks the buffer text, the selected Dataverse
 * environment and the variables read from the nearest "odata-client.env.json" sidecar file. Buffer
 * edits, environment changes and file-watcher events all update state under the gate lock, bump
 * revision counters and refresh the capture session and the remote execution document. Profile
 * files are read on a background task, and the result is applied only if the revision it started
 * with is still current. Readers such as InspectAsync and TryCreateDocument take a snapshot under
 * the lock and can later check that it is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.OData;
internal sealed class ODataBufferSession : IDisposable {
	private readonly object gate = new();
	private readonly ITextBuffer buffer;
	private string documentPath;
	private string sidecarPath;
	private string text;
	private string environmentName;
	private string configurationError;
	private string profileWarning;
	private FileSystemWatcher[] watchers = [];
	private Dictionary<string, string> environmentVariables = new(StringComparer.Ordinal);
	/// <summary>
	/// Incremented by environment changes, sidecar reloads and watcher errors. A profile load
	/// commits only when this still equals the value it captured.
	/// </summary>
	private int revision;
	private bool loading;
	/// <summary>
	/// Task of the latest pending profile load. It is returned to callers that reselect the same
	/// environment while loading.
	/// </summary>
	private Task profileLoad = Task.CompletedTask;
	private bool disposed;
	/// <summary>
	/// Count of Attach calls not yet matched by Dispose. Teardown runs only when it drops to zero.
	/// </summary>
	private int views;
	private ODataExecutionCoordinator coordinator;
	private readonly string executionSession = Guid.NewGuid().ToString("N");
	private ODataRemoteExecution remote;
	private DataverseEnvironment selectedEnvironment;
	/// <summary>
	/// Bumped by every UpdateExecutionDocumentLocked call, so an ODataRunDocument carrying an older
	/// Revision is stale.
	/// </summary>
	private long executionRevision;
	private ODataExecutionResult navigationResult;
	private ITrackingSpan[] navigationSpans = [];
	private ODataCaptureSession captures;
	/// <summary>
	/// Created lazily and seeded with the current environment and parsed text. If the session is
	/// already disposed, the new instance is closed before it is returned.
	/// </summary>
	public ODataCaptureSession Captures {
		get {
			lock (gate) {
				if (captures is not null) return captures;
				captures = new ODataCaptureSession();
				captures.SetEnvironment(selectedEnvironment);
				captures.Update(CreateDocument(text));
				if (disposed) captures.Close();
				return captures;
			}
		}
	}
	public event EventHandler VariablesChanged;
	public ODataExecutionCoordinator GetCoordinator(ODataExecutionService execution) {
		lock (gate) {
			if (coordinator is null) {
				// Reads Captures while holding gate; the lock is re-entrant, so this does not
				// deadlock.
				coordinator = new(execution, Captures);
				if (disposed) coordinator.Dispose();
			}
			return coordinator;
		}
	}
	internal ODataRemoteExecution GetRemoteExecution(ODataRunClient client)
	{
		lock (gate) {
			return remote ??= new ODataRemoteExecution(client, executionSession);
		}
	}
	internal ODataRunDocument GetExecutionDocument(string source)
	{
		lock (gate) {
			// Returns null unless the caller's source matches the current buffer text exactly, so
			// execution works only against what the buffer holds now.
			return disposed || !string.Equals(source, text, StringComparison.Ordinal)
				? null : ExecutionDocumentLocked();
		}
	}
	internal bool IsExecutionDocumentCurrent(ODataRunDocument document)
	{
		lock (gate) return !disposed && document.Revision == executionRevision;
	}
	private ODataRunDocument ExecutionDocumentLocked()
	{
		return new(executionSession, executionRevision, text, documentPath, selectedEnvironment?.Name,
			selectedEnvironment?.Url, environmentVariables, loading, configurationError);
	}
	internal void SetRunNavigation(ODataExecutionResult result, ITextSnapshot snapshot)
	{
		// Each row's index in result.Rows becomes the rowId later passed to GetRunNavigation.
		// EdgeExclusive tracking keeps text inserted at the line's edges out of the span.
		var spans = result.Rows.Select(row => snapshot.CreateTrackingSpan(
			snapshot.GetLineFromLineNumber(row.Request.Line).Extent.Span,
			SpanTrackingMode.EdgeExclusive)).ToArray();
		lock (gate) {
			navigationResult = result;
			navigationSpans = spans;
		}
	}
	internal SnapshotPoint? GetRunNavigation(ODataExecutionResult result,
		int rowId, ITextSnapshot snapshot)
	{
		SnapshotSpan span;
		lock (gate) {
			// Answers only for the very result object last stored (reference equality) and for an
			// in-range row index.
			if (disposed || !ReferenceEquals(navigationResult, result)
				|| rowId < 0 || rowId >= navigationSpans.Length) return null;
			span = navigationSpans[rowId].GetSpan(snapshot);
		}
		// A tracked line that has been deleted collapses to an empty span, which yields null.
		return span.IsEmpty ? null : span.Start;
	}
	internal void ClearRunNavigation()
	{
		lock (gate) {
			navigationResult = null;
			navigationSpans = [];
		}
	}
	private ODataBufferSession(ITextBuffer buffer, string filePath)
	{
		this.buffer = buffer;
		text = buffer.CurrentSnapshot.GetText();
		buffer.Changed += Changed;
		SetDocumentPath(filePath);
	}
	public static ODataBufferSession Attach(ITextBuffer buffer, string filePath = null)
	{
		// One session per buffer; filePath is used only when the session is first created, and
		// later attaches just add a view.
		var session = buffer.Properties.GetOrCreateSingletonProperty(() => new ODataBufferSession(buffer,
			filePath));
		session.views++;
		return session;
	}
	public void SetDocumentPath(string filePath)
	{
		// A blank path becomes null, meaning the buffer has no saved file.
		var path = string.IsNullOrWhiteSpace(filePath) ? null : Path.GetFullPath(filePath);
		lock (gate) {
			if (string.Equals(documentPath, path, StringComparison.OrdinalIgnoreCase)) return;
		}
		// Watchers are built outside the lock because creating them touches the file system.
		var next = path is null ? [] : ODataEnvironmentFile.GetSearchDirectories(path)
			.Select(CreateWatcher).ToArray();
		FileSystemWatcher[] previous;
		bool shouldReload;
		lock (gate) {
			// Rechecks under the lock, since another call may have set the same path or disposed
			// meanwhile. The unused new watchers are released.
			if (disposed || string.Equals(documentPath, path, StringComparison.OrdinalIgnoreCase)) {
				foreach (var watcher in next) watcher.Dispose();
				return;
			}
			previous = watchers;
			watchers = next;
			documentPath = path;
			UpdateExecutionDocumentLocked();
			sidecarPath = null;
			// A reload is needed only when an environment is selected; ScheduleReload refills
			// sidecarPath.
			shouldReload = environmentName is not null;
		}
		foreach (var watcher in previous) {
			watcher.EnableRaisingEvents = false;
			watcher.Dispose();
		}
		// New watchers start raising events only after the swap, so their handlers see the new
		// path.
		foreach (var watcher in next) watcher.EnableRaisingEvents = true;
		if (shouldReload) ScheduleReload();
	}
	private FileSystemWatcher CreateWatcher(string directory)
	{
		// FileName catches creates, deletes and renames; Size and LastWrite catch content edits.
		var watcher = new FileSystemWatcher(directory, "odata-client.env.json") {
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
		};
		watcher.Changed += SidecarChanged;
		watcher.Created += SidecarChanged;
		watcher.Deleted += SidecarChanged;
		watcher.Renamed += SidecarRenamed;
		watcher.Error += WatcherError;
		return watcher;
	}
	public string SavedDocumentPath {
		get { lock (gate) return documentPath; }
	}

	public string SelectedEnvironmentName {
		get { lock (gate) return environmentName; }
	}

	public static ODataBufferSession Get(ITextBuffer buffer)
	{
		return buffer.Properties.TryGetProperty(typeof(ODataBufferSession),
			out ODataBufferSession session) ? session : null;
	}
	public ODataDocument CreateDocument(string source)
	{
		lock (gate) {
			var document = ODataDocument.Parse(source);
			document.SetEnvironmentVariables(environmentVariables);
			return document;
		}
	}
	/// <summary>
	/// A document is always produced. The method returns false while variables load or when the
	/// environment no longer matches expectedEnvironment; on true, error carries any
	/// configurationError.
	/// </summary>
	public bool TryCreateDocument(string source, string expectedEnvironment,
		out ODataDocument document, out string error)
	{
		lock (gate) {
			document = ODataDocument.Parse(source);
			document.SetEnvironmentVariables(environmentVariables);
			error = configurationError;
			if (loading) {
				error = "Environment variables are still loading. Wait and send again.";
				return false;
			}
			if (!string.Equals(environmentName, expectedEnvironment, StringComparison.OrdinalIgnoreCase)) {
				error = "The selected environment changed. Refresh the environment and send again.";
				return false;
			}
			return true;
		}
	}


	internal async Task<ODataInspection> InspectAsync(string source, string expression, CancellationToken token)
	{
		ODataDocument document;
		string selectedEnvironment;
		int expectedRevision;
		long expectedEpoch;
		bool variablesLoading;
		var inspected = new Dictionary<string, ODataCapturedResponse>(StringComparer.Ordinal);
		lock (gate) {
			// The state snapshot is taken under the lock; stale or disposed input gives null.
			if (disposed || source != text) return null;
			document = CreateDocument(source);
			selectedEnvironment = environmentName;
			expectedRevision = revision;
			expectedEpoch = Captures.Epoch;
			variablesLoading = loading;
		}
		// The inspection stays valid only while the text, revision, loading flag and every capture
		// it read at expectedEpoch are unchanged. The result carries this check so callers can
		// repeat it later.
		bool IsCurrent() {
			lock (gate) return !disposed && source == text && expectedRevision == revision
				&& loading == variablesLoading && Captures.AreInspectionsCurrent(inspected, expectedEpoch);
		}
		// Records each capture the inspector reads so AreInspectionsCurrent can compare them
		// later.
		ODataCapturedResponse Inspect(string name) {
			var response = Captures.Get(name);
			inspected[name] = response;
			return response;
		}
		// While loading, only built-in variables can be resolved.
		if (variablesLoading && !ODataBuiltInVariables.All.ContainsKey(expression)) {
			return new("Environment variables", "Environment variables are still loading. Hover again when loading completes.") { IsValue = false };
		}
		var inspection = await ODataInspector.InspectAsync(document, expression,
			selectedEnvironment, Inspect, static _ => { }, token).ConfigureAwait(false);
		token.ThrowIfCancellationRequested();
		return IsCurrent() ? inspection with { IsCurrent = IsCurrent } : null;
	}
	public string ConfigurationError { get { lock (gate) return configurationError; } }
	public string ProfileWarning { get { lock (gate) return profileWarning; } }
	public string EnvironmentFilePath { get { lock (gate) return sidecarPath; } }
	public bool IsLoading { get { lock (gate) return loading; } }
	internal object ConfigurationNoticeOwner { get; set; }
	/// <summary>
	/// A null or invalid environment selects nothing and clears the variables. Names compare
	/// ignoring case: switching "Dev" to "dev" keeps the loaded variables, but a changed Url still
	/// replaces selectedEnvironment.
	/// </summary>
	public Task SetEnvironmentAsync(DataverseEnvironment environment)
	{
		var selected = environment is { IsValid: true } value ? value.Name : null;
		TaskCompletionSource<bool> completion = null;
		int loadRevision = 0;
		string sourcePath = null;
		DataverseEnvironment normalized;
		lock (gate) {
			coordinator?.EnvironmentChanged(environment);
			captures?.SetEnvironment(environment);
			// The with expression stores a copy of the caller's record.
			normalized = environment is { IsValid: true } valid ? valid with { } : null;
			if (selectedEnvironment?.Name != normalized?.Name || selectedEnvironment?.Url != normalized?.Url) {
				selectedEnvironment = normalized;
				if (string.Equals(environmentName, selected, StringComparison.OrdinalIgnoreCase)) {
					UpdateExecutionDocumentLocked();
				}
			}
			// Same name means no reload; callers get the pending load, if any.
			if (string.Equals(environmentName, selected, StringComparison.OrdinalIgnoreCase)) {
				return loading ? profileLoad : Task.CompletedTask;
			}
			environmentName = selected;
			environmentVariables = new(StringComparer.Ordinal);
			configurationError = null;
			profileWarning = null;
			// An unsaved document cannot locate a sidecar, so it gets no variables and a completed
			// task.
			loading = selected is not null && documentPath is not null;
			loadRevision = ++revision;
			if (loading) {
				sourcePath = documentPath;
				completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
				profileLoad = completion.Task;
			}
			UpdateCapturesLocked();
		}
		VariablesChanged?.Invoke(this, EventArgs.Empty);
		if (completion is null) return Task.CompletedTask;
		// Runs without being awaited; the completion task reports when it finishes.
		_ = LoadProfileAsync(selected, sourcePath, loadRevision, completion);
		return completion.Task;
	}
	private async Task LoadProfileAsync(string selected, string sourcePath, int loadRevision,
		TaskCompletionSource<bool> completion)
	{
		// Finding and reading the sidecar happen on the thread pool, outside the lock.
		var (path, profile) = await Task.Run(() => {
			var location = sourcePath is null ? null : ODataEnvironmentFile.FindNearest(sourcePath);
			return (location, ReadProfile(selected, location));
		}).ConfigureAwait(false);
		var changed = false;
		lock (gate) {
			// A disposed session or a newer revision drops this result. Completion is still set
			// below, so awaiting callers are released.
			if (!disposed && loadRevision == revision) {
				sidecarPath = path;
				environmentVariables = new(StringComparer.Ordinal);
				foreach (var variable in profile.Variables) environmentVariables.Add(variable.Key, variable.Value);
				configurationError = profile.Error;
				profileWarning = profile.ProfileMissing
					? $"No profile matches the selected environment '{selected}'. Add or rename a profile to match it."
					: null;
				loading = false;
				UpdateCapturesLocked();
				changed = true;
			}
		}
		if (changed) VariablesChanged?.Invoke(this, EventArgs.Empty);
		completion.TrySetResult(true);
	}
	private static ODataEnvironmentProfile ReadProfile(string selected, string path)
	{
		if (path is null) return ODataEnvironmentVariables.Missing();
		try {
			return ODataEnvironmentVariables.Parse(File.ReadAllText(path), selected);
		}
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
			return ODataEnvironmentVariables.Missing();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
			return ODataEnvironmentVariables.Invalid("The file could not be read.");
		}
	}
	/// <summary>
	/// Every edit bumps executionRevision, invalidating documents handed out earlier.
	/// </summary>
	private void Changed(object sender, TextContentChangedEventArgs e)
	{
		lock (gate) {
			text = e.After.GetText();
			UpdateCapturesLocked();
		}
	}
	private void UpdateCapturesLocked()
	{
		UpdateExecutionDocumentLocked();
		if (captures is null) return;
		var document = ODataDocument.Parse(text);
		document.SetEnvironmentVariables(environmentVariables);
		captures.Update(document);
	}
	private void UpdateExecutionDocumentLocked()
	{
		executionRevision++;
		remote?.UpdateDocument(ExecutionDocumentLocked());
	}
	private void SidecarChanged(object sender, FileSystemEventArgs e) => ScheduleReload();
	private void SidecarRenamed(object sender, RenamedEventArgs e) => ScheduleReload();
	/// <summary>
	/// Sets loading at once so sends and hovers wait. Bumping revision makes any earlier in-flight
	/// load discard its result.
	/// </summary>
	private void ScheduleReload()
	{
		string selected;
		string sourcePath;
		int loadRevision;
		TaskCompletionSource<bool> completion;
		lock (gate) {
			if (disposed || environmentName is null) return;
			selected = environmentName;
			sourcePath = documentPath;
			loading = true;
			loadRevision = ++revision;
			completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
			profileLoad = completion.Task;
			UpdateExecutionDocumentLocked();
		}
		captures?.AdvanceEpoch();
		VariablesChanged?.Invoke(this, EventArgs.Empty);
		_ = ReloadAfterDelayAsync(selected, sourcePath, loadRevision, completion);
	}
	private async Task ReloadAfterDelayAsync(string selected, string sourcePath, int loadRevision,
		TaskCompletionSource<bool> completion)
	{
		// The 150 ms pause lets a burst of watcher events settle. Each event starts a reload, but
		// only the last revision commits.
		await Task.Delay(150).ConfigureAwait(false);
		await LoadProfileAsync(selected, sourcePath, loadRevision, completion).ConfigureAwait(false);
	}
	/// <summary>
	/// Bumps revision so pending loads are discarded, and replaces variables with an error. Pending
	/// completions still resolve when their loads finish.
	/// </summary>
	private void WatcherError(object sender, ErrorEventArgs e)
	{
		lock (gate) {
			if (disposed) return;
			revision++;
			loading = false;
			environmentVariables = new(StringComparer.Ordinal);
			configurationError = "The environment configuration file could not be monitored.";
			profileWarning = null;
			UpdateCapturesLocked();
		}
		captures?.AdvanceEpoch();
		VariablesChanged?.Invoke(this, EventArgs.Empty);
	}
	public void Dispose()
	{
		lock (gate) {
			// Only the last view's Dispose tears the session down.
			if (--views != 0) return;
			disposed = true;
			navigationResult = null;
			navigationSpans = [];
		}
		buffer.Changed -= Changed;
		coordinator?.Dispose();
		remote?.Dispose();
		foreach (var watcher in watchers) {
			watcher.EnableRaisingEvents = false;
			watcher.Dispose();
		}
		captures?.Close();
		// Removing the property lets a later Attach create a fresh session.
		buffer.Properties.RemoveProperty(typeof(ODataBufferSession));
	}
}
