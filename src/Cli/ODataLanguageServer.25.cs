/*
 * Declares a System.Text.Json source-generated serializer context, nested in ODataLanguageServer,
 * so that serialization metadata for the listed initialize, request, response, notification and
 * StreamJsonRpc protocol types is generated at compile time instead of being built by reflection
 * at run time. The options write property names in camelCase, read them without regard to case,
 * and leave out null properties when writing.
 */
using System.Collections.Concurrent;
using System.CommandLine;
using System.CommandLine.NamingConventionBinder;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.IO.Pipes;
using Newtonsoft.Json;
using Microsoft.VisualStudio.Threading;
using Nerdbank.Streams;
using StreamJsonRpc;
using BraneNia.Connections;

namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer
{
    /// <summary>
    /// A type that is neither listed here nor reachable from a listed type gets no metadata in this
    /// context, so each new message type must be added. Under these options a property named
    /// TextDocument is written as "textDocument", and reading accepts "TextDocument" as well.
    /// </summary>
    [JsonSerializable(typeof(InitializeRequest))]
    [JsonSerializable(typeof(InitializeResult))]
    [JsonSerializable(typeof(RenameOptions))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(string))]
    // Args/params
    [JsonSerializable(typeof(EnvironmentSelection))]
    [JsonSerializable(typeof(OpenDocument))]
    [JsonSerializable(typeof(ChangeDocument))]
    [JsonSerializable(typeof(DocumentRequest))]
    [JsonSerializable(typeof(FormattingRequest))]
    [JsonSerializable(typeof(CompletionRequest))]
    // Responses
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
    // Protocol
    [JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
    [JsonSerializable(typeof(StreamJsonRpc.RequestId))]
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    internal sealed partial class ProtocolJson : JsonSerializerContext;
}
