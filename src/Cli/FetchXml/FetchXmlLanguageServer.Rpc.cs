/*
 * Runs the query language server over a pair of streams. RunAsync sets up a JSON-RPC connection
 * using the source-generated serializer context, wraps each optional metadata loader in a bounded
 * cache, and registers the server object as the RPC target. It then waits until the connection
 * ends, an exit notification arrives, or the caller cancels. Incoming calls run on one
 * non-concurrent synchronization context, so handlers never run in parallel. Because serialization
 * resolves types only through the nested context, a new message type must be listed there first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using BraneNia.Connections;
using BraneNia.Environments;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml
{
    internal sealed partial class FetchXmlLanguageServer
    {
        [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonSerializable(typeof(int))]
        [JsonSerializable(typeof(CommonErrorData))]
        [JsonSerializable(typeof(RequestId))]
        [JsonSerializable(typeof(InitializeResult))]
        [JsonSerializable(typeof(JsonElement))]
        [JsonSerializable(typeof(OpenDocument))]
        [JsonSerializable(typeof(ChangeDocument))]
        [JsonSerializable(typeof(CloseDocument))]
        [JsonSerializable(typeof(DiagnosticNotification))]
        [JsonSerializable(typeof(CompletionRequest))]
        [JsonSerializable(typeof(DocumentRequest))]
        [JsonSerializable(typeof(CompletionItem[]))]
        [JsonSerializable(typeof(EnvironmentSelection))]
        [JsonSerializable(typeof(RelationshipRequest))]
        [JsonSerializable(typeof(FetchXmlRelationshipChoice[]))]
        [JsonSerializable(typeof(FoldingRange[]))]
        [JsonSerializable(typeof(FormattingRequest))]
        [JsonSerializable(typeof(RangeFormattingRequest))]
        [JsonSerializable(typeof(TextEdit[]))]
        [JsonSerializable(typeof(HoverResult))]
        internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext
        {
        }

        /// <summary>
        /// Any loader may be null; its cache is then not created and the server receives null in
        /// its place.
        /// </summary>
        public static async Task RunAsync(Stream input, Stream output, CancellationToken cancellationToken, Func<ODataEnvironment, CancellationToken, Task<HashSet<string>>>? loadTables = null, Func<ODataEnvironment, string, CancellationToken, Task<ExplorerTableMetadata>>? loadTable = null, Func<ODataEnvironment, DataverseChoiceColumn, string, CancellationToken, Task<DataverseChoiceOptions>>? loadChoices = null)
        {
            // The caches use this linked token, so pending metadata loads stop when the caller
            // cancels or when the finally block runs on any exit path.
            using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Sticky, so awaits inside handlers resume on this same context.
            var synchronizationContext = new NonConcurrentSynchronizationContext(sticky: true);
            using LspFormatter formatter = new LspFormatter();
            // These options repeat the context's attribute settings because the formatter holds
            // its own options.
            formatter.JsonSerializerOptions.TypeInfoResolver = FetchXmlProtocolJson.Default;
            formatter.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            formatter.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
            formatter.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;

            // Messages use Content-Length header framing. Replies go to output and requests are
            // read from input.
            using var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(output, input, formatter) { SubType = "vscode-jsonrpc" });
            // This must be set before StartListening, or early messages could be dispatched
            // elsewhere.
            rpc.SynchronizationContext = synchronizationContext;

            // Table lists keep at most 8 entries and per-table or per-choice results 128. The
            // tuple keys keep each environment and table pair separate.
            var server = new FetchXmlLanguageServer(rpc, synchronizationContext,
                loadTables is null ? null : new ODataMetadataCache<ODataEnvironment, HashSet<string>>(loadTables, source.Token, null, 8),
                loadTable is null ? null : new ODataMetadataCache<(ODataEnvironment Environment, string LogicalName), ExplorerTableMetadata>((key, token) => loadTable(key.Environment, key.LogicalName, token), source.Token, null, 128),
                loadChoices is null ? null : new ODataMetadataCache<(ODataEnvironment Environment, DataverseChoiceColumn Column, string MetadataType), DataverseChoiceOptions>((key, token) => loadChoices(key.Environment, key.Column, key.MetadataType, token), source.Token, null, 128));

            // The target is registered before listening begins, so no message arrives without a
            // handler.
            rpc.AddLocalRpcTarget(server);
            rpc.StartListening();

            try
            {
                // WaitAsync throws OperationCanceledException when the caller cancels.
                await Task.WhenAny(rpc.Completion, server.exit.Task).WaitAsync(cancellationToken);
                if (server.exit.Task.IsCompletedSuccessfully)
                {
                    // A false result means exit arrived without a prior shutdown, which counts as
                    // a protocol error.
                    if (!await server.exit.Task)
                        throw new ConnectionException("The FetchXML language server received exit before shutdown.");
                }
                else
                {
                    // The connection ended first; awaiting it surfaces any connection failure.
                    await rpc.Completion;
                }
            }
            finally { source.Cancel(); }
        }
    }
}
