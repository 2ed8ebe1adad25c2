/*
 * Runs the language service as the client end of a local named pipe the host editor is already
 * listening on, and serves JSON-RPC over it until the connection ends. RunAsync and
 * RunNamedPipeAsync only check the name and build the pipe. RunOnPipeAsync connects, attaches a
 * Server instance as the request target and awaits the connection's completion. Messages use
 * header-delimited framing with camelCase System.Text.Json settings, and cancelling the token
 * tears the connection down.
 */
using System;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using StreamJsonRpc;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml;

/// <summary>
/// JSON-RPC server hosted by the CLI. Surfaces the FetchXML engine through
/// LSP-style requests: initialize / didOpen / didChange / didClose / completion,
/// and sends diagnostics back to the client as notifications.
/// </summary>
internal sealed partial class FetchXmlLanguageServer {
    public Task RunAsync(string pipeName, CancellationToken cancellationToken) {
        // Null, empty or whitespace names throw ArgumentException before any pipe is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        return RunNamedPipeAsync(pipeName, cancellationToken);
    }

    /// <summary>
    /// Connects to a named pipe the parent process has already bound and
    /// drives the JSON-RPC loop on that pipe.
    /// </summary>
    internal Task RunNamedPipeAsync(string pipeName, CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        // "." targets the local machine, and InOut is needed because requests and replies share
        // one stream.
        return RunOnPipeAsync(new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous), cancellationToken);
    }

    private async Task RunOnPipeAsync(NamedPipeClientStream pipe, CancellationToken cancellationToken) {
        // The pipe is disposed on every exit path, including a failed or cancelled connect.
        using (pipe) {
            // Waits until the host accepts; cancellation here throws before any RPC is attached.
            await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);

            var server = new Server();

            // Case-insensitive reading accepts the client's keys in any casing, and null
            // properties are left out of outgoing messages.
            var formatter = new SystemTextJsonFormatter {
                JsonSerializerOptions = new() {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                }
            };

            var handler = new HeaderDelimitedMessageHandler(pipe, pipe, formatter);
            using var rpc = JsonRpc.Attach(handler, server);

            // Disposing the connection is what completes rpc.Completion, so the await below
            // returns instead of hanging; an already-cancelled token runs this callback at once.
            using var cancellationRegistration = cancellationToken.Register(() => {
                try {
                    rpc.Dispose();
                } catch {
                    // Client disconnected or the pipe was already closed.
                }
            });

            // On exit the registration is disposed first, then rpc, then the pipe, in reverse
            // order of declaration.
            await rpc.Completion.ConfigureAwait(false);
        }
    }

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
    [JsonSerializable(typeof(StreamJsonRpc.RequestId))]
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
    internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext;
}
