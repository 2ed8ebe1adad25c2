/*
 * Drives OData runs for one session against the language server through ODataRunClient and keeps
 * the latest run result. TryStart, on the UI thread, builds a local result with one row per
 * request; MonitorAsync sends startRun, then polls runProgress by revision until the server
 * reports the run is no longer running, applying each update to the rows. Cancellation is a flag,
 * plus a cancelRun notification once the server has accepted the run. Completion, inspection and
 * diagnostic reads wait for a connection and return a fallback on connection failures.
 * sessionConnection records which connection has seen this session, so document updates and the
 * close notification only go there.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Community.VisualStudio.Toolkit;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

using StreamJsonRpc;

using BraneNia.Options;

namespace BraneNia.OData;

// Retains the latest run until replacement or dispose.
internal sealed class ODataRemoteExecution : IDisposable
{
   private readonly ODataRunClient client;
   private readonly string session;
   private readonly CancellationTokenSource lifetime;
   /// <summary>
   /// The connection last used for this session; it can differ from runConnection after a
   /// reconnect.
   /// </summary>
   private JsonRpc sessionConnection;
   private JsonRpc runConnection;
   private Guid runId;
   private volatile bool disposed;
   /// <summary>
   /// Set by Cancel; read by MonitorAsync both before and after startRun.
   /// </summary>
   private bool cancelRequested;
   /// <summary>
   /// True once the server has confirmed startRun, so a cancelRun notification has a run to refer
   /// to.
   /// </summary>
   private bool accepted;

   public ODataRemoteExecution(ODataRunClient client, string session)
   {
      this.client = client;
      this.session = session;
      lifetime = new CancellationTokenSource();
   }

   public event EventHandler Changed;
   public ODataExecutionResult Result { get; private set; }
   public bool IsExecuting { get; private set; }
   public bool IsDocumentRun => IsExecuting && (Result?.IsDocument ?? false);
   public Guid? ActiveId => IsExecuting ? runId : null;

   internal bool TryStart(
       ODataRunDocument snapshot, ODataDocument document, ODataRequest single,
       DataverseEnvironment environment)
   {
      ThreadHelper.ThrowIfNotOnUIThread(nameof(TryStart));
      // Refuses a second run while one is active.
      if (disposed || IsExecuting) return false;
      Result?.Dispose();
      // With no single request the whole document runs: three requests give rows 0, 1 and 2, while
      // a single request gives one row with id 0.
      var requests = single is null ? document.Requests.ToArray() : new[] { single };
      Result = new ODataExecutionResult
      {
         IsDocument = single is null,
         Environment = environment,
         Rows = requests.Select((request, index) => new ODataExecutionRow
         {
            Id = index,
            Request = request,
         }).ToArray(),
      };
      runId = Guid.NewGuid();
      IsExecuting = true;
      accepted = false;
      cancelRequested = false;
      // Null when no connection is attached; MonitorAsync then fails the run with the "starting or
      // unavailable" message.
      runConnection = UseConnection();
      ThreadHelper.JoinableTaskFactory.RunAsync(() => MonitorAsync(
         runConnection, snapshot, runId, single?.Line)).FileAndForget("BraneNia/OData/Run");
      return true;
   }

   private async Task MonitorAsync(JsonRpc rpc, ODataRunDocument snapshot, Guid id, int? line)
   {
      Exception error = null;
      var token = lifetime.Token;
      try
      {
         try
         {
            if (rpc is null)
               throw new InvalidOperationException(
                  "The OData language server is starting or is unavailable. Try again.");
            // A nonzero dialog owner handle selects "wam" sign-in, and zero selects "browser".
            var owner = 0L;
            if (BaseOptionModel<GeneralOptions>.Instance.UseWindowsAccountManager)
            {
               var shell = await VS.GetServiceAsync<SVsUIShell, IVsUIShell>();
               // GetDialogOwnerHwnd is called on the main thread.
               await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
               if (shell?.GetDialogOwnerHwnd(out var handle) == VSConstants.S_OK)
                  owner = handle.ToInt64();
            }
            token.ThrowIfCancellationRequested();
            // A cancel before startRun throws here, so the first row is marked Canceled.
            if (cancelRequested) throw new OperationCanceledException();
            var start = new ODataStartRun(snapshot, id, line,
                                          owner != 0 ? "wam" : "browser", owner);
            var started = await ODataRunClient.CallAsync<bool>(rpc, "startRun", start, token);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
            // A false reply means the server refused the snapshot.
            if (!started)
               throw new InvalidOperationException(
                  "The document or environment changed before the request was sent. Review it and try again.");
            accepted = true;
            // Cancel could not notify before acceptance, so a cancel that arrived during the
            // startRun call is sent here.
            if (cancelRequested)
               await NotifyAsync(rpc, "cancelRun", new ODataRunQuery(session, id, -1));
            // Revision -1 asks for the first progress report; later polls pass the last revision
            // seen.
            long revision = -1;
            while (true)
            {
               var progress = await ODataRunClient.CallAsync<ODataRunProgress>(
                  rpc, "runProgress", new ODataRunQuery(session, id, revision), token);
               await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
               if (progress is null) throw new InvalidOperationException("The OData execution session ended.");
               Apply(progress);
               if (!progress.Running) break;
               revision = progress.Revision;
            }
         }
         catch (Exception e) { error = e; }
         // On success the finally block still clears IsExecuting and raises Changed.
         if (error is null) return;
         await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
         // After Dispose, Result is null and nothing is updated.
         if (disposed) return;
         var result = Result;
         // Only the first Running or Pending row receives the error. With rows Succeeded, Running,
         // Pending and Pending after a cancel, row 1 becomes Canceled and rows 2 and 3 become
         // Skipped.
         var row = result.Rows.FirstOrDefault(
            item => item.State is "Running" or "Pending");
         // The text is "Canceled." only for a cancellation exception after a user cancel; other
         // errors keep their own message.
         var message = error is OperationCanceledException && cancelRequested
            ? "Canceled." : error.Message;
         if (row is not null)
         {
            row.State = cancelRequested ? "Canceled" : "Failed";
            row.Message = message;
         }
         result.StopReason = message;
         foreach (var skipped in result.Rows.Where(item => item.State is "Pending"))
            skipped.State = "Skipped";
      }
      finally
      {
         await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
         if (!disposed)
         {
            IsExecuting = false;
            Changed?.Invoke(this, EventArgs.Empty);
         }
      }
   }

   private void Apply(ODataRunProgress progress)
   {
      var result = Result;
      result.StopReason = progress.StopReason;
      foreach (var update in progress.Rows)
      {
         // An id outside the row array throws, and MonitorAsync turns that into a failed run.
         var row = result.Rows[update.Id];
         row.State = update.State;
         row.Message = update.Message;
         row.ElapsedMilliseconds = update.ElapsedMilliseconds;
         // When the server drops a body, the loaded details are replaced by a summary, and
         // DetailsLoaded is cleared so the row reports its assertions as evicted.
         if (row.BodyAvailable && !update.BodyAvailable && row.Response is { } old)
         {
            // The server no longer holds the body; keep only the summary.
            row.Response = new ODataResponse
            {
               StatusCode = old.StatusCode, ElapsedMilliseconds = old.ElapsedMilliseconds,
               ContentByteLength = old.ContentByteLength,
               AssertionResultsEvicted = old.Assertions.Count > 0,
            };
            old.Dispose(); row.DetailsLoaded = false;
         }
         row.BodyAvailable = update.BodyAvailable;
         if (update.StatusCode is { } status)
         {
            // A status can arrive before any details, so a bare response is created to hold it.
            row.Response ??= new();
            row.Response.Status = update.Status ?? "";
            row.Response.StatusCode = status;
         }
      }
      // On the final report Changed is not raised here; the finally block in MonitorAsync raises
      // it once.
      IsExecuting = progress.Running;
      if (progress.Running) Changed?.Invoke(this, EventArgs.Empty);
   }

   public void Cancel(Guid? id)
   {
      ThreadHelper.ThrowIfNotOnUIThread(nameof(Cancel));
      // A null id cancels whatever is running, while an id for another run is ignored.
      if (!IsExecuting || (id is { } run && run != runId)) return;
      cancelRequested = true;
      // Before acceptance, MonitorAsync sends the cancel itself once startRun returns.
      if (accepted && runConnection is { } connection)
         NotifyAsync(connection, "cancelRun", new ODataRunQuery(session, runId, -1)).Forget();
   }

   internal async Task LoadDetailsAsync(ODataExecutionResult result, ODataExecutionRow row)
   {
      // Loads details once per row, and only for the current result.
      if (row.DetailsLoading || row.DetailsLoaded || row.Response is null
          || runConnection is not { } connection || disposed || result != Result) return;
      row.DetailsLoading = true;
      try
      {
         var details = await ODataRunClient.CallAsync<ODataRunResponse>(
            connection, "runResponse", new ODataRunResponseQuery(session, runId, row.Id),
            lifetime.Token);
         await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(lifetime.Token);
         // Rechecked after the await, because the run may have been replaced or the body evicted
         // meanwhile.
         if (details is not null && result == Result && row.BodyAvailable)
         {
            row.Response = new ODataResponse
            {
               Status = details.Status, StatusCode = details.StatusCode,
               Headers = details.Headers, Body = details.Body,
               Request = details.Request, Raw = details.Raw,
               ElapsedMilliseconds = details.ElapsedMilliseconds,
               ContentByteLength = details.ContentByteLength,
               MediaType = details.MediaType, IsJson = details.IsJson,
               PreviewTruncated = details.Truncated,
               AssertionResultsEvicted = details.AssertionResultsEvicted,
               Assertions = details.Assertions,
            };
            row.DetailsLoaded = true;
         }
      }
      finally
      {
         await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
         // The loading flag is cleared even when the call throws; the exception still reaches the
         // caller.
         row.DetailsLoading = false;
      }
   }

   /// <summary>
   /// Returns 0 without calling the server when the result is stale or the run had no connection; a
   /// null row sends a null row id.
   /// </summary>
   internal Task<int> ExportAsync(
       ODataExecutionResult result, ODataExecutionRow row, ODataExportTab tab, string destination)
      => result != Result || runConnection is not { } connection
         ? Task.FromResult(0)
         : ODataRunClient.CallAsync<int>(
            connection, "exportRun",
            new ODataRunExport(session, runId, row?.Id, (int)tab, destination), lifetime.Token);

   internal Task<ODataCompletionItem[]> CompleteAsync(
       ODataRunDocument document, string line, int column, CancellationToken token)
       => ReadAsync<ODataCompletionItem[]>("completeReference",
          new ODataRunCompleteReference(document, line, column),
          Array.Empty<ODataCompletionItem>(), token);
   internal Task<ODataInspectionPreview> InspectAsync(
       ODataRunDocument document, string expression, CancellationToken token)
       => ReadAsync<ODataInspectionPreview>("inspectReference",
          new ODataRunInspect(document, expression), null, token);
   internal Task<ODataDiagnostic[]> DiagnosticsAsync(
       ODataRunDocument document, CancellationToken token)
       => ReadAsync<ODataDiagnostic[]>(
          "referenceDiagnostics", document, Array.Empty<ODataDiagnostic>(), token, trackSession: false);

   private async Task<T> ReadAsync<T>(
       string method, object request, T fallback, CancellationToken token,
       bool trackSession = true)
   {
      // Waits up to five seconds through ODataRunClient and returns the fallback if no connection
      // arrives.
      var connection = await client.WaitForConnectionAsync(token).ConfigureAwait(false);
      if (connection is null || disposed) return fallback;
      if (trackSession) Volatile.Write(ref sessionConnection, connection);
      try
      {
         return await ODataRunClient.CallAsync<T>(connection, method, request, token)
            .ConfigureAwait(false);
      }
      catch (Exception e) when (e is ConnectionLostException or InvalidOperationException)
      {
         return fallback;
      }
   }

   internal void UpdateDocument(ODataRunDocument snapshot)
   {
      // After a reconnect the new server has not seen this session, so updates are skipped until a
      // run or read records the new connection.
      if (Volatile.Read(ref sessionConnection) is { } connection && connection == client.Connection)
         NotifyAsync(connection, "updateExecutionDocument", snapshot).Forget();
   }

   private JsonRpc UseConnection()
   {
      if (disposed) return null;
      var connection = client.Connection;
      if (connection is not null) Volatile.Write(ref sessionConnection, connection);
      return connection;
   }

   /// <summary>
   /// Connection failures are traced instead of thrown, because callers fire these notifications
   /// and forget them.
   /// </summary>
   private static async Task NotifyAsync(JsonRpc rpc, string method, object request)
   {
      try { await ODataRunClient.NotifyAsync(rpc, method, request).ConfigureAwait(false); }
      catch (Exception e) when (e is ConnectionLostException or InvalidOperationException)
      { System.Diagnostics.Trace.WriteLine(e.Message, "BraneNia OData"); }
   }

   public void Dispose()
   {
      // Setting disposed first makes in-flight monitors and reads return early; cancelling
      // lifetime aborts their pending calls.
      disposed = true;
      lifetime.Cancel();
      lifetime.Dispose();
      // Only the connection that saw this session is told to close it.
      if (Volatile.Read(ref sessionConnection) is { } connection)
         NotifyAsync(connection, "closeExecutionDocument", new ODataSessionKey(session)).Forget();
      Result?.Dispose();
      Result = null;
   }
}
