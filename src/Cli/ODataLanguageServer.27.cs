/*
 * Supplies the JSON handling for the language server's JSON-RPC connection. It pairs a
 * source-generated serializer context for the protocol's request, result and notification types
 * with a message formatter built on StreamJsonRpc's System.Text.Json formatter. Both of the
 * formatter's Deserialize entry points go through one helper. That helper first tries normal
 * deserialization. If that throws InvalidOperationException on a UTF-8 message whose params is a
 * JSON array, it retries once with params removed.
 */
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace BraneNia.Cli
{
    internal sealed partial class ODataLanguageServer
    {
        /// <summary>
        /// Generated serializer metadata for the protocol types: properties are written in
        /// camelCase, matched case-insensitively when read, and omitted when null.
        /// </summary>
        [JsonSourceGenerationOptions(
            PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonSerializable(typeof(InitializeRequest))]
        [JsonSerializable(typeof(InitializeResult))]
        [JsonSerializable(typeof(RenameOptions))]
        [JsonSerializable(typeof(bool))]
        [JsonSerializable(typeof(string))]
        [JsonSerializable(typeof(EnvironmentSelection))]
        [JsonSerializable(typeof(OpenDocument))]
        [JsonSerializable(typeof(ChangeDocument))]
        [JsonSerializable(typeof(DocumentRequest))]
        [JsonSerializable(typeof(FormattingRequest))]
        [JsonSerializable(typeof(CompletionRequest))]
        [JsonSerializable(typeof(CompletionList))]
        [JsonSerializable(typeof(CompletionItem[]))]
        [JsonSerializable(typeof(HoverResult))]
        [JsonSerializable(typeof(SignatureHelpResult))]
        [JsonSerializable(typeof(object[]))]
        [JsonSerializable(typeof(SymbolInformation))]
        [JsonSerializable(typeof(DocumentSymbol))]
        [JsonSerializable(typeof(FoldingRange[]))]
        [JsonSerializable(typeof(CodeActionRequest))]
        [JsonSerializable(typeof(CodeAction[]))]
        [JsonSerializable(typeof(RenameRequest))]
        [JsonSerializable(typeof(PrepareRenameResult))]
        [JsonSerializable(typeof(WorkspaceEdit))]
        [JsonSerializable(typeof(TextEdit[]))]
        [JsonSerializable(typeof(DiagnosticsNotification))]
        [JsonSerializable(typeof(MessageNotification))]
        [JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
        [JsonSerializable(typeof(StreamJsonRpc.RequestId))]
        internal sealed partial class ProtocolJson : JsonSerializerContext
        {
        }
        /// <summary>
        /// Only the reading of incoming messages is changed here; writing is left to the base
        /// formatter.
        /// </summary>
        private sealed class LspFormatter
            : SystemTextJsonFormatter, IJsonRpcMessageTextFormatter
        {
            /// <summary>
            /// This entry point has no encoding argument, so it reads with the formatter's own
            /// Encoding setting.
            /// </summary>
            JsonRpcMessage IJsonRpcMessageFormatter.Deserialize(
                ReadOnlySequence<byte> content)
                => DeserializeMessage(content, Encoding);

            /// <summary>
            /// This entry point is for callers that pass an encoding, and it goes through the same
            /// helper.
            /// </summary>
            JsonRpcMessage IJsonRpcMessageTextFormatter.Deserialize(
                ReadOnlySequence<byte> content,
                Encoding encoding)
                => DeserializeMessage(content, encoding);

            private JsonRpcMessage DeserializeMessage(
                ReadOnlySequence<byte> content,
                Encoding encoding)
            {
                try
                {
                    // Normal path: the base formatter parses the whole message.
                    return Deserialize(content, encoding);
                }
                catch (InvalidOperationException)
                when (encoding.CodePage == Encoding.UTF8.CodePage)
                {
                    // Reached only after an InvalidOperationException on UTF-8 text; other
                    // exceptions and other encodings propagate unchanged. The raw bytes are
                    // reparsed as a DOM so the message shape can be checked.
                    using var document = JsonDocument.Parse(content);
                    var root = document.RootElement;

                    // A retry happens only for an object with a string method and an array params,
                    // e.g. {"method":"x","params":[1]}. Anything else, including object-shaped
                    // params, falls through to the rethrow.
                    if (root.ValueKind != JsonValueKind.Object
                        || !root.TryGetProperty("method", out var method)
                        || method.ValueKind != JsonValueKind.String
                        || !root.TryGetProperty("params", out var parameters)
                        || parameters.ValueKind != JsonValueKind.Array)
                    {
                        // A bare throw rethrows the original exception with its stack trace
                        // intact.
                        throw;
                    }

                    // Rebuilds the message in memory, copying every property except params, so the
                    // example above becomes {"method":"x"}. The id, jsonrpc and any other members
                    // keep their values and order.
                    var buffer = new ArrayBufferWriter<byte>();
                    using (var writer = new Utf8JsonWriter(buffer))
                    {
                        writer.WriteStartObject();
                        foreach (var property in root.EnumerateObject())
                        {
                            if (property.NameEquals("params"))
                                continue;
                            property.WriteTo(writer);
                        }
                        writer.WriteEndObject();
                    }

                    // The writer has already been disposed (and so flushed), so WrittenMemory
                    // holds the complete object. This second attempt is not guarded, so if it
                    // throws, that exception reaches the caller.
                    return Deserialize(
                        new ReadOnlySequence<byte>(buffer.WrittenMemory),
                        encoding);
                }
            }
        }
    }
}
