/*
 * Registers the types that cross the JSON-RPC boundary with a System.Text.Json source-generated
 * context. Serialization of these types can then use generated metadata instead of runtime
 * reflection. Entries cover the run and execution payloads, the language-server requests and
 * results, notifications, explorer drops, and primitive and protocol helper types.
 * SymbolInformation and DocumentSymbol are listed beside object[], because the symbol reply is
 * typed as object[] and its elements are written by their runtime types.
 */
#nullable enable

using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace BraneNia.Cli;

/// <summary>
/// Odata Language Server Host
/// </summary>
internal sealed partial class ODataLanguageServer
{
    #region JSON SERIALIZATION CONTEXT

    /// <summary>
    /// Properties are written in camel case and read case-insensitively. Null properties are left
    /// out, so a CodeAction without Edit, or a WorkspaceEdit carrying only DocumentChanges, omits
    /// those fields. Any new request, result or notification type needs its own entry below;
    /// otherwise this context has no metadata for it.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    )]

    [JsonSerializable(typeof(BraneNia.OData.ODataRunDocument))]
    [JsonSerializable(typeof(BraneNia.OData.ODataSessionKey))]
    [JsonSerializable(typeof(BraneNia.OData.ODataStartRun))]
    [JsonSerializable(typeof(BraneNia.OData.ODataRunQuery))]
    [JsonSerializable(typeof(BraneNia.OData.ODataRunProgress))]
    [JsonSerializable(typeof(BraneNia.OData.ODataRunResponseQuery))]
    [JsonSerializable(typeof(BraneNia.OData.ODataRunResponse))]
    [JsonSerializable(typeof(BraneNia.OData.ODataRunExport))]
    [JsonSerializable(typeof(BraneNia.OData.ODataRunCompleteReference))]
    [JsonSerializable(typeof(BraneNia.OData.ODataCompletionItem[]))]
    [JsonSerializable(typeof(BraneNia.OData.ODataRunInspect))]
    [JsonSerializable(typeof(BraneNia.OData.ODataInspectionPreview))]
    [JsonSerializable(typeof(BraneNia.OData.ODataDiagnostic[]))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(Dictionary<string, TextEdit[]>))]
    [JsonSerializable(typeof(TextEdit))]
    [JsonSerializable(typeof(CommonErrorData))]
    [JsonSerializable(typeof(RequestId))]

    [JsonSerializable(typeof(InitializeRequest))]
    [JsonSerializable(typeof(InitializeResult))]
    [JsonSerializable(typeof(RenameOptions))]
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
    [JsonSerializable(typeof(BraneNia.OData.ODataExplorerDrop))]
    [JsonSerializable(typeof(BraneNia.OData.ODataExplorerDropEdit[]))]
    internal sealed partial class ProtocolJson : JsonSerializerContext;

    #endregion
}
