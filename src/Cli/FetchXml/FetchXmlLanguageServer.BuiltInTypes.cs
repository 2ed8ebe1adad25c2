using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using BraneNia.Api.Connection;
using BraneNia.Connections;
using BraneNia.Connections.TransportExtensions;
using BraneNia.FetchXml;
using BraneNia.FetchXml.Helpers;
using BraneNia.FetchXml.Schema;
using BraneNia.FetchXml.Schema.Services;
using BraneNia.FetchXml.Serialization;
using BraneNia.FetchXml.Services;
using BraneNia.Logging.Compiler;
using BraneNia.Suggestions.Sources;

namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
	[JsonSourceGenerationOptions(
		PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
	internal sealed partial class FetchXmlProtocolJson : JsonSerializerContext;
}
