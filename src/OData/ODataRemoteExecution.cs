/*
 * Runs the requests of a document, or a single request, as one execution session on the language
 * server and keeps a per-row result table current. TryStart builds the rows and captures the
 * connection, then MonitorAsync sends startRun and polls runProgress, feeding each reply to Apply
 * until the server reports the run stopped. Cancel, LoadDetailsAsync and ExportAsync act on the
 * active run through runId and the captured connection, and ignore results that are no longer
 * current. Completion, inspection and diagnostics go through ReadAsync, which returns a default
 * value when the connection is missing or lost.
 */
#nullable disable
namespace BraneNia.OData;

using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.Options;

sealed class ODataRemoteExecution : IDisposable
{
	readonly ODataRunClient client;
	/// <summary>
	/// Session key sent with every query and with closeExecutionDocument on disposal.
	/// </summary>
	readonly string session;
	/// <summary>
	/// Cancelled on disposal to stop polling, detail loads and exports that are still pending.
	/// </summary>
	readonly CancellationTokenSource lifetime = new();
	/// <summary>
	/// sessionConnection is the last connection used for this session and is accessed through
	/// Volatile because ReadAsync continues off the UI thread; runConnection is captured per run
	/// and serves cancel, details and export.
	/// </summary>
	JsonRpc sessionConnection, runConnection;
	Guid runId;
	volatile bool disposed;
	/// <summary>
	/// accepted turns true once the server confirms startRun; until then Cancel only sets
	/// cancelRequested and MonitorAsync sends cancelRun after acceptance.
	/// </summary>
	bool cancelRequested, accepted;

	public ODataRemoteExecution(ODataRunClient client, string session)
	{
		this.client = client;
		this.session = session;
	}

	public event EventHandler Changed;
	public ODataExecutionResult Result { get; private set; }
	public bool IsExecuting { get; private set; }
	public bool IsDocumentRun => IsExecuting && Result?.IsDocument == true;
	public Guid? ActiveId => IsExecuting ? runId : null;

	internal bool TryStart(ODataRunDocument snapshot, ODataDocument document, ODataRequest single,
		BraneNia.DataverseEnvironment environment)
	{
		ThreadHelper.ThrowIfNotOnUIThread();
		// At most one run per instance; a call during a run returns false and changes nothing.
		if (disposed || IsExecuting) return false;
		Result?.Dispose();
		// Each row's Id is its index in Rows, which Apply relies on to map server rows back.
		var requests = single is null ? document.Requests.ToArray() : [single];
		Result = new ODataExecutionResult
		{
			IsDocument = single is null,
			Environment = environment,
			Rows = [.. requests.Select((request, index) => new ODataExecutionRow { Id = index, Request = request })]
		};
		runId = Guid.NewGuid();
		IsExecuting = true;
		accepted = false;
		cancelRequested = false;
		// A null connection is not rejected here; MonitorAsync throws, and the first pending row
		// shows the unavailable message.
		runConnection = UseConnection();
		// Errors are handled inside MonitorAsync, so the task is not awaited.
		ThreadHelper.JoinableTaskFactory.RunAsync(() => MonitorAsync(
			runConnection, snapshot, runId, single?.Line)).FileAndForget("BraneNia/OData/Run");
		return true;
	}

	async Task MonitorAsync(JsonRpc rpc, ODataRunDocument snapshot, Guid id, int? line)
	{
		var token = lifetime.Token;
		try
		{
			if (rpc is null) throw new InvalidOperationException("The OData language server is starting or is unavailable. Try again.");
			long owner = 0;
			// A nonzero dialog owner handle selects the "wam" mode; otherwise "browser" is sent
			// with owner 0.
			if (GeneralOptions.Instance.UseWindowsAccountManager)
			{
				var shell = await VS.GetServiceAsync<SVsUIShell, IVsUIShell>();
				await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
				if (shell?.GetDialogOwnerHwnd(out var handle) == 0) owner = handle.ToInt64();
			}
			token.ThrowIfCancellationRequested();
			// A Cancel that arrives before startRun ends the run locally without contacting the
			// server.
			if (cancelRequested) throw new OperationCanceledException();
			var request = new ODataStartRun(snapshot, id, line, owner != 0 ? "wam" : "browser", owner);
			var started = await ODataRunClient.CallAsync<bool>(rpc, "startRun", request, token);
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
			if (!started)
				throw new InvalidOperationException("The document or environment changed before the request was sent. Review it and try again.");
			accepted = true;
			// A Cancel that arrived while startRun was in flight could not notify the server, so
			// it is sent now.
			if (cancelRequested) await NotifyAsync(rpc, "cancelRun", new ODataRunQuery(session, id, -1));
			// The first query sends -1; each later one carries the last Revision seen.
			long sequence = -1;
			for (;;)
			{
				var progress = await ODataRunClient.CallAsync<ODataRunProgress>(
					rpc,
					"runProgress",
					new ODataRunQuery(session, id, sequence),
					token);
				await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
				if (progress is null) throw new InvalidOperationException("The OData execution session ended.");
				Apply(progress);
				if (!progress.Running) break;
				sequence = progress.Revision;
			}
		}
		catch (Exception error)
		{
			// No token here, so cleanup still runs after lifetime has been cancelled.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
			if (!disposed)
			{
				var result = Result;
				// For rows Succeeded, Running, Pending, Pending, the second takes the error
				// (Failed, or Canceled if requested) and the last two become Skipped.
				var current = result.Rows.FirstOrDefault(item => item.State is "Running" or "Pending");
				var message = error is OperationCanceledException && cancelRequested ? "Canceled." : error.Message;
				if (current is not null)
				{
					current.State = cancelRequested ? "Canceled" : "Failed";
					current.Message = message;
				}
				result.StopReason = message;
				foreach (var item in result.Rows.Where(item => item.State == "Pending")) item.State = "Skipped";
			}
		}
		finally
		{
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
			// After Dispose no state changes and no event is raised.
			if (!disposed)
			{
				IsExecuting = false;
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	void Apply(ODataRunProgress progress)
	{
		var result = Result;
		ODataRunRow[] rows = progress.Rows;
		// The whole batch is validated before any row changes; the uint cast turns a negative Id
		// into a huge value, so one comparison rejects it.
		if (rows is null || rows.Any(row => row is null || (uint)row.Id >= (uint)result.Rows.Count
			|| string.IsNullOrEmpty(row.State)))
			throw new InvalidOperationException("The OData language server returned invalid execution progress.");
		result.StopReason = progress.StopReason;
		foreach (var row in rows)
		{
			var target = result.Rows[row.Id];
			target.State = row.State;
			target.Message = row.Message;
			target.ElapsedMilliseconds = row.ElapsedMilliseconds;
			// When the server drops a body, the loaded response becomes a summary keeping status
			// code, timing, length and whether assertions existed, and DetailsLoaded is reset.
			if (target.BodyAvailable && !row.BodyAvailable)
			{
				var old = target.Response;
				if (old is not null)
				{
					target.Response = new ODataResponse
					{
						StatusCode = old.StatusCode,
						ElapsedMilliseconds = old.ElapsedMilliseconds,
						ContentByteLength = old.ContentByteLength,
						AssertionResultsEvicted = old.Assertions.Count > 0
					};
					old.Dispose();
					target.DetailsLoaded = false;
				}
			}
			target.BodyAvailable = row.BodyAvailable;
			if (row.StatusCode is int status)
			{
				// A status code creates a minimal response if none exists; a null Status becomes
				// an empty string.
				target.Response ??= new ODataResponse();
				target.Response.Status = row.Status ?? "";
				target.Response.StatusCode = status;
			}
		}
		IsExecuting = progress.Running;
		// The final reply raises no event here; the finally block in MonitorAsync raises it once
		// IsExecuting is cleared.
		if (progress.Running) Changed?.Invoke(this, EventArgs.Empty);
	}

	public void Cancel(Guid? id)
	{
		ThreadHelper.ThrowIfNotOnUIThread();
		// A given id must match the current run; null cancels whatever is running.
		if (!IsExecuting || id.HasValue && id != runId) return;
		cancelRequested = true;
		if (accepted)
		{
			var rpc = runConnection;
			if (rpc is not null) NotifyAsync(rpc, "cancelRun", new ODataRunQuery(session, runId, -1)).Forget();
		}
	}

	internal async Task LoadDetailsAsync(ODataExecutionResult result, ODataExecutionRow row)
	{
		// Skips repeated or in-flight loads, rows with no response yet, and results that have been
		// replaced.
		if (row.DetailsLoading || row.DetailsLoaded || row.Response is null || runConnection is not { } rpc
			|| disposed || result != Result) return;
		row.DetailsLoading = true;
		try
		{
			var response = await ODataRunClient.CallAsync<ODataRunResponse>(
				rpc,
				"runResponse",
				new ODataRunResponseQuery(session, runId, row.Id),
				lifetime.Token);
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(lifetime.Token);
			// The reply is dropped if the run was replaced or the body was evicted while waiting.
			if (response is not null && result == Result && row.BodyAvailable)
			{
				// The exception reaches the caller, and finally still clears DetailsLoading.
				if (response.Assertions is null || response.Assertions.Any(assertion => assertion is null))
					throw new InvalidOperationException("The OData language server returned incomplete response details.");
				row.Response = new ODataResponse
				{
					Status = response.Status,
					StatusCode = response.StatusCode,
					Headers = response.Headers,
					Body = response.Body,
					Request = response.Request,
					Raw = response.Raw,
					ElapsedMilliseconds = response.ElapsedMilliseconds,
					ContentByteLength = response.ContentByteLength,
					MediaType = response.MediaType,
					IsJson = response.IsJson,
					PreviewTruncated = response.Truncated,
					AssertionResultsEvicted = response.AssertionResultsEvicted,
					Assertions = response.Assertions
				};
				row.DetailsLoaded = true;
			}
		}
		finally
		{
			// No token, so DetailsLoading is cleared even after disposal.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
			row.DetailsLoading = false;
		}
	}

	internal Task<int> ExportAsync(ODataExecutionResult result, ODataExecutionRow row,
		ODataExportTab tab, string destination)
	{
		// Returns 0 without a server call when the result is stale or there is no connection; a
		// null row sends a null id.
		return result == Result && runConnection is { } rpc
			? ODataRunClient.CallAsync<int>(
				rpc,
				"exportRun",
				new ODataRunExport(session, runId, row?.Id, tab, destination),
				lifetime.Token)
			: Task.FromResult(0);
	}

	internal Task<ODataCompletionItem[]> CompleteAsync(ODataRunDocument document, string line, int column,
		CancellationToken token)
	{
		return ReadAsync<ODataCompletionItem[]>(
			"completeReference",
			new ODataRunCompleteReference(document, line, column),
			[],
			token);
	}

	internal Task<ODataInspectionPreview> InspectAsync(ODataRunDocument document, string expression,
		CancellationToken token)
	{
		return ReadAsync<ODataInspectionPreview>(
			"inspectReference",
			new ODataRunInspect(document, expression),
			null,
			token);
	}

	internal Task<ODataDiagnostic[]> DiagnosticsAsync(ODataRunDocument document, CancellationToken token)
	{
		return ReadAsync<ODataDiagnostic[]>("referenceDiagnostics", document, [], token, false);
	}

	async Task<T> ReadAsync<T>(string method, object request, T fallback, CancellationToken token,
		bool trackSession = true)
	{
		// ConfigureAwait(false) means the rest of this method may run off the UI thread.
		var rpc = await client.WaitForConnectionAsync(token).ConfigureAwait(false);
		if (rpc is null || disposed) return fallback;
		// Records the connection so Dispose and UpdateDocument reach the same server session;
		// diagnostics pass false and do not record it.
		if (trackSession) Volatile.Write(ref sessionConnection, rpc);
		// Connection loss and InvalidOperationException yield the fallback; other exceptions
		// propagate.
		try { return await ODataRunClient.CallAsync<T>(rpc, method, request, token).ConfigureAwait(false); }
		catch (Exception error) when (error is ConnectionLostException or InvalidOperationException) { return fallback; }
	}

	/// <summary>Pushes the current snapshot to the tracked session connection while it is still the client's connection.</summary>
	internal void UpdateDocument(ODataRunDocument snapshot)
	{
		var sessionRpc = Volatile.Read(ref sessionConnection);
		var currentRpc = client.Connection;
		// After a reconnect the tracked connection differs, so nothing is pushed until a read or a
		// run records the new one.
		if (sessionRpc is not null && sessionRpc == currentRpc)
			NotifyAsync(sessionRpc, "updateExecutionDocument", snapshot).Forget();
	}

	JsonRpc UseConnection()
	{
		if (disposed) return null;
		var rpc = client.Connection;
		if (rpc is not null) Volatile.Write(ref sessionConnection, rpc);
		return rpc;
	}

	static async Task NotifyAsync(JsonRpc rpc, string method, object request)
	{
		try { await ODataRunClient.NotifyAsync(rpc, method, request).ConfigureAwait(false); }
		catch (Exception error) when (error is ConnectionLostException or InvalidOperationException)
		{
			// Notification failures are only traced, never thrown.
			Trace.WriteLine(error.Message, "BraneNia OData");
		}
	}

	public void Dispose()
	{
		// Set first so MonitorAsync and ReadAsync stop touching state before the token and result
		// go away.
		disposed = true;
		lifetime.Cancel();
		lifetime.Dispose();
		// The close notice goes to the last recorded connection, which may not be the run's
		// connection.
		var rpc = Volatile.Read(ref sessionConnection);
		if (rpc is not null)
			NotifyAsync(rpc, "closeExecutionDocument", new ODataSessionKey(session)).Forget();
		Result?.Dispose();
		Result = null;
	}
}
