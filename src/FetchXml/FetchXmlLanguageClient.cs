/*
 * Starts the bundled FetchXML language server as a child process and keeps it told which Dataverse
 * environment is selected. Activation launches the process and hands its stdio streams to the
 * client host. The host then attaches the JSON-RPC connection and reports initialization. After
 * that, the current selection is pushed once, and every later environment change is pushed too.
 * All connection state is shared under one lock, and a revision counter keeps a stale initial
 * selection from overwriting a newer one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using StreamJsonRpc;
using BraneNia.CodeCompletion;
using BraneNia.Environments;
using BraneNia.Options;

namespace BraneNia.FetchXml;

/// <summary>Starts and owns the bundled FetchXML language-server process.</summary>
[Export(typeof(ILanguageClient))]
[Export(typeof(FetchXmlLanguageClient))]
[ContentType("BraneNia.FetchXmlLsp")]
internal sealed class FetchXmlLanguageClient : ILanguageClient, ILanguageClientCustomMessage2
{
    /// <summary>
    /// Guards rpc, ready and selectionRevision, which are touched by host callbacks, the disconnect
    /// handler and the static EnvironmentChanged event.
    /// </summary>
    private readonly object gate = new();
    private JsonRpc? rpc;
    private bool ready;
    /// <summary>
    /// Incremented on every environment change, so an asynchronous send can tell whether a newer
    /// selection has arrived since it began.
    /// </summary>
    private long selectionRevision;

    [Import]
    private IEnvironmentSelection Environments { get; set; } = null!;

    public string Name => "BraneNia FetchXML";
    public IEnumerable<string> ConfigurationSections => Array.Empty<string>();
    public object? InitializationOptions => null;
    public IEnumerable<string> FilesToWatch => Array.Empty<string>();
    public bool ShowNotificationOnInitializeFailed => true;
    public object? MiddleLayer => DataverseCompletionMiddleLayer.Instance;
    public object? CustomMessageTarget => null;
    public event AsyncEventHandler<EventArgs>? StartAsync;
    public event AsyncEventHandler<EventArgs>? StopAsync { add { } remove { } }

    public Task OnLoadedAsync() => StartAsync?.InvokeAsync(this, EventArgs.Empty) ?? Task.CompletedTask;

    /// <summary>
    /// Null until the server has initialized on a live connection; the revision lets a caller
    /// compare against a later read to spot an intervening environment change.
    /// </summary>
    internal (JsonRpc Connection, long Revision)? ReadyConnection
    {
        get { lock (gate) return ready && rpc is { } connection ? (connection, selectionRevision) : null; }
    }
    public Task AttachForCustomMessageAsync(JsonRpc connection)
    {
        // A new connection drops tracking for the old one; the disconnect handler only clears
        // state if its connection is still the current one, so a late disconnect of a replaced
        // connection cannot wipe the newer one.
        lock (gate) { StopTrackingSelection(); rpc = connection; connection.Disconnected += (_, _) => { lock (gate) { if (rpc != connection) return; StopTrackingSelection(); rpc = null; } }; }
        return Task.CompletedTask;
    }

    public Task OnServerInitializedAsync()
    {
        lock (gate)
        {
            // Runs at most once per attached connection, since ready is reset only when a
            // connection is replaced or lost.
            if (rpc is null || ready) return Task.CompletedTask;
            ready = true;
            DataverseEnvironmentProvider.EnvironmentChanged += EnvironmentChanged;
            // Passes the revision as it stands now, so a change arriving while the selection is
            // loaded makes the initial send stand down.
            SendInitialSelectionAsync(rpc, selectionRevision).Forget();
            return Task.CompletedTask;
        }
    }

    private async Task SendInitialSelectionAsync(JsonRpc connection, long revision)
    {
        DataverseEnvironment selected;
        // The selection is awaited outside the lock; on failure the error is traced and nothing is
        // sent.
        try { selected = await this.Environments.GetSelectedEnvironmentAsync().ConfigureAwait(false); }
        catch (Exception ex) { Trace.WriteLine(ex.Message, Name); return; }
        Task send;
        lock (gate)
        {
            // For example, revision 0 is captured, then a change bumps it to 1 and sends its own
            // value, so this older value is dropped.
            if (rpc != connection || revision != selectionRevision)
                return;
            send = this.SendSelectionAsync(connection, selected);
        }
        await send.ConfigureAwait(false);
    }

    private void EnvironmentChanged(DataverseEnvironment selected)
    {
        lock (gate)
        {
            selectionRevision++;
            if (ready && rpc is { } connection)
                SendSelectionAsync(connection, selected).Forget();
        }
    }

    private async Task SendSelectionAsync(JsonRpc connection, DataverseEnvironment selected)
    {
        // A null or invalid environment is sent as null name and URL rather than skipped.
        var environment = selected?.IsValid == true ? selected : null;
        try
        {
            await connection.NotifyWithParameterObjectAsync(
                "branenia/fetchxml/setEnvironment",
                new { name = environment?.Name, organizationUrl = environment?.Url })
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ConnectionLostException)
        {
            Trace.WriteLine(ex.Message, Name);
        }
    }

    /// <summary>
    /// Callers hold gate; the handler is removed only when ready, because it is added only when
    /// ready becomes true.
    /// </summary>
    private void StopTrackingSelection()
    {
        if (ready)
            DataverseEnvironmentProvider.EnvironmentChanged -= EnvironmentChanged;
        ready = false;
    }

    public Task<InitializationFailureContext?> OnServerInitializeFailedAsync(ILanguageClientInitializationInfo state)
        => Task.FromResult<InitializationFailureContext?>(new() { FailureMessage = state.InitializationException?.Message ?? state.StatusMessage });

    public async Task<Connection?> ActivateAsync(CancellationToken cancellationToken)
    {
        var options = await GeneralOptions.GetLiveInstanceAsync();
        // Moves off the UI thread before cancellation is checked and the process is started.
        await TaskScheduler.Default;
        cancellationToken.ThrowIfCancellationRequested();
        var startInfo = CliBackendClient.CreateBundledStartInfo("fetchxml lsp --stdio");
        CliBackendClient.ConfigureHostEnvironment(startInfo, options.Proxy);
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the BraneNia FetchXML language server.");
        // The server's stdout is read as the client's input and its stdin is written as output.
        var connection = new Connection(process.StandardOutput.BaseStream, process.StandardInput.BaseStream);
        process.ErrorDataReceived += (_, args) => { if (args.Data is { } data) Trace.WriteLine(data, Name); };
        process.BeginErrorReadLine();
        process.Exited += (_, _) => process.Dispose();
        // Set after the Exited handler is attached so the process is disposed once it ends.
        process.EnableRaisingEvents = true;
        return connection;
    }
}
