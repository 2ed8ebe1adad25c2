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
using BraneNia.Api.Connection;
using BraneNia.Connections;
using BraneNia.Connections.TransportExtensions;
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
}
