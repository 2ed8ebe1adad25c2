using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using StreamJsonRpc;
using BraneNia.FetchXml;
using BraneNia.Sql.AST;
using BraneNia.Sql.CodeGeneration;
using BraneNia.Sql.Metadata;

namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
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
    internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext;
}
