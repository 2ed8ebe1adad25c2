/*
 * Runs the bundled OData language server as a child process and shares its custom-message JsonRpc
 * connection with other code through ODataRunClient. The host calls AttachForCustomMessageAsync
 * first to store the connection, then OnServerInitializedAsync, which publishes it to
 * ODataRunClient, subscribes to environment changes and sends the current environment selection. A
 * disconnect, or a later attach, unsubscribes and detaches the old connection. Each class has its
 * own gate lock, and a revision counter keeps a slow initial send from overwriting a newer
 * environment change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Community.VisualStudio.Toolkit;

using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Utilities;

using StreamJsonRpc;

using BraneNia.Environments;
using BraneNia.Options;

namespace BraneNia.OData;

/// <summary>
/// Exported so every importer shares one instance; callers get the live connection from Connection
/// or wait for one with WaitForConnectionAsync.
/// </summary>
[Export]
internal sealed class ODataRunClient
{
   private readonly object gate = new ();
   // A completed signal stays completed; every disconnect therefore
   // swaps in a fresh signal under the gate.
   private TaskCompletionSource<JsonRpc> ready = NewConnectionSignal();

   private StreamJsonRpc.JsonRpc connection;
   public StreamJsonRpc.JsonRpc Connection => Volatile.Read(ref connection);

   public void Attach(StreamJsonRpc.JsonRpc rpc)
   {
      lock (gate)
      {
         Volatile.Write(ref connection, rpc);
         // If a second Attach comes without a Detach, the signal is already completed and
         // TrySetResult does nothing, but the field still moves to the new rpc.
         ready.TrySetResult(rpc);
      }
   }
   public void Detach(StreamJsonRpc.JsonRpc rpc)
   {
      lock (gate)
      {
         // A disconnect of an older connection must not clear a newer one that is already
         // attached.
         if (connection != rpc) return;
         Volatile.Write(ref connection, null);
         ready = NewConnectionSignal();
      }
   }

   /// <summary>
   /// Returns the current connection at once, else waits up to five seconds for Attach and returns
   /// null on timeout. Cancelling the caller's token throws instead of returning null.
   /// </summary>
   public async Task<JsonRpc> WaitForConnectionAsync(CancellationToken token)
   {
      Task<JsonRpc> waiting;
      lock (gate)
      {
         if (connection is not null) return connection;
         waiting = ready.Task;
      }
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
      var delay = Task.Delay(TimeSpan.FromSeconds(5), timeout.Token);
      var attached = (await Task.WhenAny(waiting, delay).ConfigureAwait(false)) == waiting;
      timeout.Cancel();
      token.ThrowIfCancellationRequested();
      // Reads Connection rather than the signal's result, so a rebound connection is returned; it
      // can be null if a Detach happened right after the Attach.
      return attached ? Connection : null;
   }
   private static TaskCompletionSource<JsonRpc> NewConnectionSignal()
       => new(TaskCreationOptions.RunContinuationsAsynchronously);
   /// <summary>
   /// Prefixes the method name, so "startRun" is sent as "branenia/odata/startRun".
   /// </summary>
   public static Task<T> CallAsync<T>(
       JsonRpc rpc, string method, object parameters, CancellationToken token)
       => rpc.InvokeWithParameterObjectAsync<T>("branenia/odata/" + method, parameters, token);
   public static Task NotifyAsync(JsonRpc rpc, string method, object parameters)
       => rpc.NotifyWithParameterObjectAsync("branenia/odata/" + method, parameters);
}

[ContentType("BraneNia.OData")]
[Export(typeof(ILanguageClient))]
internal sealed class ODataLanguageClient : ILanguageClient,
   ILanguageClientCustomMessage2
{
   private readonly object gate = new();
   private JsonRpc rpc;
   /// <summary>
   /// True from server initialization until disconnect or reattach; it also records whether
   /// EnvironmentChanged is subscribed.
   /// </summary>
   private bool ready;
   /// <summary>
   /// Incremented on every environment change, even before initialization, so an initial send can
   /// tell it is outdated.
   /// </summary>
   private long selectionRevision;

   [Import] private ODataRunClient Execution { get; set; }
   [Import] private IEnvironmentSelection Environments { get; set; }

   public string Name => "BraneNia OData";
   public IEnumerable<string> ConfigurationSections => Array.Empty<string>();
   public object InitializationOptions => null;
   public IEnumerable<string> FilesToWatch => Array.Empty<string>();
   public bool ShowNotificationOnInitializeFailed => true;
   public object MiddleLayer => ODataCompletionMiddleLayer.Instance;
   public object CustomMessageTarget => null;

   public event AsyncEventHandler<EventArgs> StartAsync;
   public event AsyncEventHandler<EventArgs> StopAsync
   {
      add { }
      remove { }
   }

   public Task OnLoadedAsync() => StartAsync?.InvokeAsync(this, EventArgs.Empty)
       ?? Task.CompletedTask;

   /// <summary>
   /// Drops tracking for the previous connection before replacing it, so only one connection is
   /// ever subscribed and attached.
   /// </summary>
   public Task AttachForCustomMessageAsync(JsonRpc connection)
   {
      lock (gate)
      {
         StopTrackingSelection();
         if (rpc is { } previous) Execution.Detach(previous);
         rpc = connection;
         connection.Disconnected += (_, _) =>
         {
            lock (gate)
            {
               // A late disconnect from a replaced connection leaves the newer one alone.
               if (rpc != connection) return;
               StopTrackingSelection();
               rpc = null;
               Execution.Detach(connection);
            }
         };
      }
      return Task.CompletedTask;
   }

   public Task OnServerInitializedAsync()
   {
      JsonRpc connection;
      long revision;
      lock (gate)
      {
         // Runs once per connection; ready only turns false again through StopTrackingSelection.
         if (rpc is null || ready) return Task.CompletedTask;
         connection = rpc;
         revision = selectionRevision;
         ready = true;
         Execution.Attach(connection);
         // Subscribing inside the gate, with ready already true, lets StopTrackingSelection undo
         // exactly this subscription.
         DataverseEnvironmentProvider.EnvironmentChanged += EnvironmentChanged;
      }
      SendInitialSelectionAsync(connection, revision).Forget();
      return Task.CompletedTask;
   }

   private async Task SendInitialSelectionAsync(JsonRpc connection, long revision)
   {
      DataverseEnvironment selected;
      try { selected = await Environments.GetSelectedEnvironmentAsync().ConfigureAwait(false); }
      catch (Exception e) { Trace.WriteLine(e.Message, Name); return; }

      Task send;
      lock (gate)
      {
         // If an environment change happened during the await, that newer selection was already
         // sent. For example, capture revision 0, a change makes it 1, and the initial send is
         // dropped.
         if (rpc != connection || revision != selectionRevision) return;
         // Starting the send inside the gate keeps it from interleaving with a concurrent
         // EnvironmentChanged check.
         send = SendSelectionAsync(connection, selected);
      }
      await send.ConfigureAwait(false);
   }

   private void EnvironmentChanged(DataverseEnvironment selected)
   {
      lock (gate)
      {
         selectionRevision++;
         if (ready && rpc is { } connection) SendSelectionAsync(connection, selected).Forget();
      }
   }

   private async Task SendSelectionAsync(JsonRpc connection, DataverseEnvironment selected)
   {
      try
      {
         // A null or invalid selection sends null name and URL.
         var environment = selected is { IsValid: true } ? selected : null;
         await connection.NotifyWithParameterObjectAsync(
            "branenia/odata/setEnvironment",
            new { name = environment?.Name, organizationUrl = environment?.Url })
         .ConfigureAwait(false);
      }
      catch (Exception e) when (e is InvalidOperationException or ConnectionLostException)
      { Trace.WriteLine(e.Message, Name); }
   }

   /// <summary>
   /// Callers hold the gate; unsubscribing only when ready avoids removing a handler that was never
   /// added.
   /// </summary>
   private void StopTrackingSelection()
   {
      if (ready) DataverseEnvironmentProvider.EnvironmentChanged -= EnvironmentChanged;
      ready = false;
   }

   public Task<InitializationFailureContext> OnServerInitializeFailedAsync(
       ILanguageClientInitializationInfo state)
       => Task.FromResult(new InitializationFailureContext
       {
          FailureMessage = state.InitializationException?.Message ?? state.StatusMessage,
       });

   public async Task<Connection> ActivateAsync(CancellationToken cancellationToken)
   {
      // Options are read before the switch to a thread-pool thread.
      var options = await GeneralOptions.GetLiveInstanceAsync();
      await TaskScheduler.Default;
      cancellationToken.ThrowIfCancellationRequested();

      var startInfo = CliBackendClient.CreateBundledStartInfo("odata lsp --stdio");
      CliBackendClient.ConfigureHostEnvironment(startInfo, options.Proxy);

      var process = Process.Start(startInfo)
          ?? throw new InvalidOperationException("Could not start the BraneNia OData language server.");
      var connection = new Connection(process.StandardOutput.BaseStream, process.StandardInput.BaseStream);
      process.ErrorDataReceived += (_, args) => { if (args.Data is { } text) Trace.WriteLine(text, Name); };
      // Stderr lines are traced under the client name; asynchronous reading also keeps the child
      // from blocking on a full stderr pipe.
      process.BeginErrorReadLine();
      process.Exited += (_, _) => process.Dispose();
      // Exited is raised only with EnableRaisingEvents set, and the handler disposes the process.
      process.EnableRaisingEvents = true;
      return connection;
   }
}
