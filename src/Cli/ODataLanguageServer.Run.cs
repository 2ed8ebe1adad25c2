/*
 * Runs the language server over a pair of streams until the client exits or the connection ends.
 * It builds a JSON-RPC connection with Content-Length header framing and System.Text.Json
 * settings. Each loader is wrapped in a bounded metadata cache tied to a token that is cancelled
 * on the way out. A clean exit after shutdown returns, exit without shutdown throws, and execution
 * sessions are disposed either way.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;

using BraneNia.Connections;

namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer
{
    public static async Task RunAsync(
        Stream input,
        Stream output,
        CancellationToken cancellationToken,
        Func<ODataEnvironment, CancellationToken, Task<DataverseODataSchema>> loadMetadata,
        Func<ODataEnvironment, CancellationToken, Task<DataverseAlternateKeys>>? loadAlternateKeys = null,
        Func<ODataEnvironment, DataverseChoiceColumn, CancellationToken, Task<DataverseChoiceOptions>>? loadChoices = null,
        Func<ODataEnvironment, DataverseChoiceColumn, CancellationToken, Task<DataverseColumnDetails>>? loadColumnDetails = null,
        Func<ODataExecutionSession>? createExecution = null)
    {
        using LspFormatter formatter = new();
        // Source-generated type info, camelCase names, case-insensitive reading and omitted nulls
        // shape every LSP message.
        formatter.JsonSerializerOptions.TypeInfoResolver = ProtocolJson.Default;
        formatter.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        formatter.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
        formatter.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;

        // Handlers and posted follow-ups run one at a time on this context, so the server's plain
        // fields are never touched by two of them at once.
        NonConcurrentSynchronizationContext synchronizationContext = new(sticky: false);

        using StreamJsonRpc.JsonRpc jsonRpc = new(new StreamJsonRpc.HeaderDelimitedMessageHandler(output, input, formatter) { SubType = "vscode-jsonrpc" })
        {
            SynchronizationContext = synchronizationContext,
        };
        using CancellationTokenSource linkedExitToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The environment-keyed caches hold 8 entries and the column-keyed ones hold 128.
        ODataLanguageServer server = new(
            jsonRpc,
            new ODataMetadataCache<ODataEnvironment, DataverseODataSchema>(loadMetadata, linkedExitToken.Token, null, 8),
            loadAlternateKeys is null ? null : new ODataMetadataCache<ODataEnvironment, DataverseAlternateKeys>(loadAlternateKeys, linkedExitToken.Token, null, 8),
            loadChoices is null ? null : new ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column), DataverseChoiceOptions>(
                (key, token) => loadChoices(key.Environment, key.Column, token),
                linkedExitToken.Token, null, 128),
            loadColumnDetails is null ? null : new ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column), DataverseColumnDetails>(
                (key, token) => loadColumnDetails(key.Environment, key.Column, token),
                linkedExitToken.Token, null, 128),
            synchronizationContext);
        // Set before the target is registered and listening starts, so no request can see it
        // unset.
        server.createExecution = createExecution;
        jsonRpc.AddLocalRpcTarget(server);
        jsonRpc.StartListening();
        try
        {
            // WaitAsync throws if the caller's token fires before the connection ends or exit
            // arrives.
            await Task.WhenAny(jsonRpc.Completion, server.exit.Task).WaitAsync(cancellationToken);
            if(server.exit.Task.IsCompletedSuccessfully)
            {
                // The exit result says whether shutdown came first.
                if(await server.exit.Task)
                    return;
                throw new ConnectionException("The OData language server received exit before shutdown.");
            }
            // Awaiting Completion rethrows any error that ended the connection.
            await jsonRpc.Completion;
        }
        finally
        {
            // Cancelling stops in-flight metadata loads that use the linked token.
            await linkedExitToken.CancelAsync();
            foreach (var execution in server.executions.Values) execution.Dispose();
        }
    }
}
