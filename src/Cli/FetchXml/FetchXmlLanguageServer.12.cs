/*
 * Declares a System.Text.Json source-generated serialization context, nested in the language
 * server class, listing the types its protocol messages carry so their serialization metadata is
 * generated at compile time rather than found by reflection.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using StreamJsonRpc;
using Microsoft.Language.Xml;
using BraneNia.Logging;
using BraneNia.Xrm.Models;
using BraneNia.Xrm.Services;
using BraneNia.Worker.Messages;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    /// <summary>
    /// Property names are written in camelCase, read without regard to case, and null properties
    /// are left out rather than written as null. Only the listed root types get generated metadata,
    /// so a new request or result type needs its own entry here. An array result such as
    /// CompletionItem[] is registered separately from its element type.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(StreamJsonRpc.Protocol.CommonErrorData))]
    [JsonSerializable(typeof(RequestId))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.InitializeResult))]
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.OpenDocument))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.ChangeDocument))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.CloseDocument))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.DiagnosticNotification))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.CompletionRequest))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.DocumentRequest))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.CompletionItem[]))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.EnvironmentSelection))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.RelationshipRequest))]
    [JsonSerializable(typeof(global::BraneNia.FetchXml.FetchXmlRelationshipChoice[]))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.FoldingRange[]))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.FormattingRequest))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.RangeFormattingRequest))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.TextEdit[]))]
    [JsonSerializable(typeof(FetchXmlLanguageServer.HoverResult))]
    internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext;
}
