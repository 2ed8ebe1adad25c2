/*
 * Holds the coordinator and capture store for one OData document and refreshes both from each
 * editor snapshot through Update before starting runs, completing text or inspecting expressions.
 * Update rejects stale revisions, parses the source, resolves variables and pushes the selected
 * environment into the coordinator and the captures. Start records sign-in details that the
 * authenticate callback reads later, then makes the accepted run the current one. Every
 * coordinator change calls Signal, which bumps revision and completes the pending task so
 * ProgressAsync waiters wake and read the result again.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using BraneNia.Connections;
using BraneNia.OData;

namespace BraneNia.Cli;

/// <summary>
/// Keeps one document's completed exchanges. Calls for it are serial by contract.
/// </summary>
internal sealed class ODataExecutionSession : IDisposable
{
	private readonly ODataExecutionCoordinator coordinator;
	private readonly ODataCaptureSession captures = new();
	/// <summary>
	/// Holds every run id ever accepted, so a repeated Start with an old id is refused even after a
	/// newer run replaced it.
	/// </summary>
	private readonly HashSet<Guid> acceptedRuns = new();
	/// <summary>
	/// Written with Volatile.Write in Update and read with Volatile.Read by the environment
	/// callback given to the service.
	/// </summary>
	private DataverseEnvironment? environment;
	private ODataRunDocument? context;
	private ODataDocument? document;
	private Guid runId;
	/// <summary>
	/// The authenticate lambda reads this and ownerWindow when it is invoked, so it uses the values
	/// from the latest Start.
	/// </summary>
	private string? signInMethod;
	private long ownerWindow;
	/// <summary>
	/// Replaced on every Signal, so one completed task wakes all waiters for that change.
	/// </summary>
	private TaskCompletionSource changed = NewChange();
	private long revision;

	public ODataExecutionSession(
		Func<DataverseEnvironment, string, long, CancellationToken, Task<string>> authenticate,
		Func<DataverseEnvironment, HttpRequestMessage, CancellationToken, string, Task<HttpResponseMessage>> send)
	{
		// The service receives a provider for the current environment instead of a fixed value, so
		// Update can switch environments without rebuilding it.
		this.coordinator = new ODataExecutionCoordinator(
			new ODataExecutionService(() => Task.FromResult(Volatile.Read(ref environment)), (selected, token) => authenticate(selected, signInMethod, ownerWindow, token), send),
			captures);
		this.coordinator.Changed += (_, _) => Signal();
	}

	public bool Update(ODataRunDocument next)
	{
		// A stale revision returns false and an equal one returns true without parsing again. For
		// example, with revision 5 stored, 5 gives true and 4 gives false.
		if (this.context is not null && next.Revision <= this.context.Revision)
			return next.Revision == this.context.Revision;
		// An environment is chosen only when both name and URL are non-empty, and the URL is
		// stored in absolute form.
		var selected = next.Environment is { Length: > 0 } name && next.OrganizationUrl is { Length: > 0 } url
			? new DataverseEnvironment
			{
				Name = name,
				Url = EnvironmentProfile.ParseOrganizationUrl(url).AbsoluteUri
			} : null;
		var document = ODataDocument.Parse(next.Source);
		// Explicit variables win. Otherwise the nearest environment file is read, and a profile
		// error throws before any field of the session changes.
		document.SetEnvironmentVariables(next.Variables ?? ReadVariables(next, selected?.Name));
		Volatile.Write(ref this.environment, selected);
		coordinator.EnvironmentChanged(selected);
		captures.SetEnvironment(selected);
		// A loading snapshot moves the capture epoch that InspectAsync compares against.
		if (next.Loading) captures.AdvanceEpoch();
		captures.Update(document);
		context = next;
		this.document = document;
		return true;
	}

	public bool Start(ODataStartRun request)
	{
		// Update runs inside this check, so a refused Start can still have replaced the document.
		// A run needs a fresh id, an idle coordinator, a loaded snapshot, a valid environment and
		// requests.
		if (request.RunId == Guid.Empty || acceptedRuns.Contains(request.RunId) ||
			coordinator.IsExecuting || !Update(request.Document) || context?.Loading == true ||
			environment?.IsValid != true || document?.Requests.Count == 0) return false;
		// These are set before starting so that the authenticate callback sees them.
		signInMethod = request.SignInMethod;
		ownerWindow = request.OwnerWindow;
		// With a line, only the request at that line runs, and a line without a request refuses
		// the start.
		var started = request.Line is { } line
			? document.FindRequestAtLine(line) is { } requestAtLine && coordinator.TryStartManual(document, requestAtLine, environment)
			: coordinator.TryStartDocument(document, environment);
		if (!started) return false;
		// runId changes only after the coordinator accepted, so a refused start leaves the
		// previous run readable.
		runId = request.RunId;
		acceptedRuns.Add(runId);
		Signal();
		return true;
	}

	public async Task<ODataRunProgress?> ProgressAsync(ODataRunQuery request, CancellationToken token)
	{
		while (runId == request.RunId && runId != Guid.Empty)
		{
			var wait = changed.Task;
			// A result is returned once the run stops, or while it runs if revision differs from
			// After. With After at 7 and revision 7, it waits until Signal makes it 8.
			var progress = coordinator.ReadResult(
				(result, running) => result is not null && (!running || revision != request.After)
					? new ODataRunProgress(revision, running, result.StopReason, result.Rows.Select(row => new ODataRunRow(
						row.Id, row.State, row.Message, row.ElapsedMilliseconds, row.BodyAvailable, row.Response?.Status, row.Response?.StatusCode)).ToArray())
					: null);
			if (progress is not null) return progress;
			// The task is taken before reading, so a change in between still ends this wait.
			// Cancellation throws here.
			await wait.WaitAsync(token);
		}
		return null;
	}

	public ODataRunResponse? Response(ODataRunResponseQuery request) =>
		request.RunId == runId
			? coordinator.ReadResult((result, _) => result is not null && (uint)request.Row < (uint)result.Rows.Count &&
				result.Rows[request.Row].Response is { } response
				? new ODataRunResponse(response.Status, response.Headers, response.Body, response.Request, response.Raw,
					response.StatusCode, response.ElapsedMilliseconds, response.ContentByteLength, response.MediaType,
					response.IsJson, response.PreviewTruncated, response.AssertionResultsEvicted, response.Assertions.ToArray())
				: null)
			: null;

	public async Task<int> ExportAsync(ODataRunExport request)
	{
		// Zero means nothing was written: wrong run, undefined tab or relative destination.
		if (request.RunId != runId || !Enum.IsDefined(request.Tab) || !Path.IsPathFullyQualified(request.Destination)) return 0;
		// A null row exports the whole result. An out-of-range row gives an empty array.
		var exports = coordinator.ReadResult((result, _) => result is not null && (request.Row is not { } index || (uint)index < (uint)result.Rows.Count)
			? coordinator.CaptureExports(result, request.Row is { } row ? result.Rows[row] : null, request.Tab)
			: Array.Empty<ODataResponseExport>());
		try
		{
			if (exports.Length != 0)
				await ODataResponseExport.SaveAsync(request.Destination, exports, request.Row is null);
			return exports.Length;
		}
		finally
		{
			// Each export is disposed even when saving throws.
			foreach (var export in exports) export.Dispose();
		}
	}

	public void Cancel(Guid id)
	{
		// Cancels whatever the coordinator reports as active, but only for the current run id.
		if (id == runId) coordinator.Cancel(coordinator.ActiveId);
	}

	public async Task<ODataCompletionItem[]> CompleteAsync(ODataRunCompleteReference request, CancellationToken token)
	{
		// The column may equal the line length, which is a cursor at the end of the line.
		if (!Update(request.Document) || document is null || (uint)request.Column > (uint)request.Line.Length)
			return Array.Empty<ODataCompletionItem>();
		if (ODataCompletion.TryGetCapturedSpan(request.Line, request.Column, out var start, out var length, out var name, out var path))
		{
			var capture = captures.Get(name);
			if (capture is null) return Array.Empty<ODataCompletionItem>();
			// Header names are sorted case-insensitively and capped at 128. Body members are
			// computed off the calling thread.
			var body = await Task.Run(() => path.Length == 0
				? capture.Headers.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase).Take(128)
					.Select(key => new ODataResponseCompletion("." + key, "Response header")).ToArray()
				: capture.GetBodyCompletion(path, token), token);
			// The body can finish after the editor changes documents or response,
			// so require the same revision and the same capture object.
			return context?.Revision == request.Document.Revision && captures.Get(name) == capture
				? body.Select(item => new ODataCompletionItem(item.Text, item.Type, ODataCompletionKind.ResponseMember)).ToArray()
				: Array.Empty<ODataCompletionItem>();
		}
		// Text outside a captured span falls back to document completion for the prefix under the
		// cursor.
		return ODataCompletion.TryGetSpan(request.Line, request.Column, out _, out _, out var prefix)
			? ODataCompletion.GetItems(document, prefix).ToArray()
			: Array.Empty<ODataCompletionItem>();
	}

	public async Task<ODataInspectionPreview?> InspectAsync(ODataRunInspect request, CancellationToken token)
	{
		if (!Update(request.Document) || document is null) return null;
		// While variables load, only built-in names are inspected.
		if (context!.Loading && !ODataBuiltInVariables.All.ContainsKey(request.Expression))
			return new ODataInspectionPreview("Environment variables", "Environment variables are still loading. Hover again when loading completes.", null, false);
		// Records each capture the inspector consults, so they can be checked against the epoch
		// afterwards.
		var inspected = new Dictionary<string, ODataCapturedResponse>(StringComparer.Ordinal);
		var epoch = captures.Epoch;
		var inspection = await ODataInspector.InspectAsync(document, request.Expression, environment?.Name,
			name => inspected[name] = captures.Get(name), _ => { }, token);
		// A preview is shown only if the snapshot and every consulted capture are still current.
		return inspection is not null && context?.Revision == request.Document.Revision &&
			captures.AreInspectionsCurrent(inspected, epoch)
			? new ODataInspectionPreview(inspection.Source, inspection.Preview, inspection.Description, inspection.IsValue)
			: null;
	}

	/// <summary>
	/// Uses the snapshot's own variables and error when present. Otherwise it reads the profile
	/// named by the environment.
	/// </summary>
	internal static ODataDiagnostic[] Diagnose(ODataRunDocument document)
	{
		if (document.Variables is not null)
			return ODataDiagnostics.Analyze(document.Source, document.Variables, document.ConfigurationError).ToArray();
		var profile = ReadProfile(document, document.Environment);
		return ODataDiagnostics.Analyze(document.Source, profile.Variables, profile.Error).ToArray();
	}

	private static IReadOnlyDictionary<string, string> ReadVariables(ODataRunDocument next, string? name)
	{
		var profile = ReadProfile(next, name);
		return profile.Error is null ? profile.Variables : throw new FormatException(profile.Error);
	}

	/// <summary>
	/// A missing path, name or file gives Missing, and read failures become Invalid. Any other
	/// exception propagates.
	/// </summary>
	private static ODataEnvironmentProfile ReadProfile(ODataRunDocument next, string? name)
	{
		if (next.Path is null || name is null) return ODataEnvironmentVariables.Missing();
		try
		{
			var path = ODataEnvironmentFile.FindNearest(next.Path);
			return path is null ? ODataEnvironmentVariables.Missing()
				: ODataEnvironmentVariables.Parse(File.ReadAllText(path), name);
		}
		catch (FileNotFoundException) { return ODataEnvironmentVariables.Missing(); }
		catch (DirectoryNotFoundException) { return ODataEnvironmentVariables.Missing(); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{ return ODataEnvironmentVariables.Invalid("The file could not be read."); }
	}

	public void Dispose()
	{
		// Clearing the id first makes waiting ProgressAsync loops return null after the final
		// Signal.
		runId = Guid.Empty;
		coordinator.Dispose();
		captures.Close();
		Signal();
	}

	private void Signal()
	{
		revision++;
		var old = changed;
		changed = NewChange();
		old.TrySetResult();
	}

	private static TaskCompletionSource NewChange() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
