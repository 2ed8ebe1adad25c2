/*
 * Declares a compile-time generated System.Text.Json context that holds serialization metadata for
 * the language server's protocol messages, results and notifications, plus a few StreamJsonRpc
 * types. One shared set of options applies to every listed type: camelCase names on output,
 * case-insensitive matching on input, and null properties left out.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraneNia.Connections;
using BraneNia.Cli;

namespace BraneNia.Cli
{
    internal sealed partial class ODataLanguageServer
    {
        /// <summary>
        /// Only the types listed here get generated metadata, so a new message type needs its own
        /// entry. Under these options a property named Uri is written as "uri", a null property is
        /// omitted rather than written as null, and input spelled "URI" still binds.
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
    }
}
