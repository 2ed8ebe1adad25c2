/*
 * Runs a saved FetchXML query against Dataverse and writes every result row to the console or a
 * file. The command validates its options and reads the query input before it makes any network
 * call. FetchXmlQueryClient first resolves the table's entity set name from metadata. It then
 * hands FetchXmlRun a callback that fetches one page per call, sending short URLs as a plain GET
 * and longer ones inside a $batch POST. HTTP, JSON and paging failures are turned into
 * ConnectionException messages, and sign-in failures get a hint that depends on the profile's
 * authentication mode.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraneNia.Connections;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml;

internal sealed class FetchXmlQueryClient {
    /// <summary>
    /// OData Prefer header value that asks Dataverse to return the paging cookie, the more-records
    /// flag and formatted values with each page; every page request sends it, including one
    /// embedded in a batch.
    /// </summary>
    private const string Annotations =
        "odata.include-annotations=\"Microsoft.Dynamics.CRM.fetchxmlpagingcookie," +
        "Microsoft.Dynamics.CRM.morerecords,OData.Community.Display.V1.FormattedValue\"";
    private BackendConnections connections;
    private EnvironmentProfile profile;

    public FetchXmlQueryClient(BackendConnections connections, EnvironmentProfile profile) {
        this.connections = connections;
        this.profile = profile;
    }

    /// <summary>
    /// Resolves the logical table name to its Web API entity set name with one metadata GET, then
    /// returns a run whose page callback captures that name so later pages skip the lookup.
    /// </summary>
    internal async Task<FetchXmlRun> StartAsync(FetchXmlRunInput input, CancellationToken token) {
        string entityDefinition = "/api/data/v9.2/EntityDefinitions(LogicalName='"
            + input.EntityName + "')?$select=EntitySetName";
        using (HttpRequestMessage request =
            new HttpRequestMessage(HttpMethod.Get, entityDefinition)) {
            HttpResponseMessage response = await this.SendAsync(request, token);
            using (response) {
                JObject metadata = await ReadJsonAsync(
                    response, "table metadata", token);
                // The entity set name is concatenated straight into every page URL, so anything
                // other than a non-empty run of ASCII letters, digits and underscores is rejected
                // rather than sent.
                if (metadata["EntitySetName"] is not JValue entityValue
                    || entityValue.Value is not string entitySet
                    || entitySet.Length == 0
                    || !entitySet.All(
                        c => char.IsAsciiLetterOrDigit(c) || c == '_')) {
                    throw new ConnectionException(
                        "Dataverse returned no valid entity set for the FetchXML table.");
                }
                return new FetchXmlRun(
                    input.Xml,
                    FetchXmlRun.DefaultPageSize,
                    (string xml, CancellationToken ct) =>
                        this.FetchPageAsync(entitySet, xml, ct),
                    true);
            }
        }
    }

    /// <summary>
    /// Fetches one page for the given FetchXML and checks the shape of the reply before handing
    /// back the rows, the more-records flag and the paging cookie.
    /// </summary>
    private async Task<FetchXmlQueryPage> FetchPageAsync(
        string entitySet, string xml, CancellationToken token) {
        string requestPath = "/api/data/v9.2/" + entitySet + "?fetchXml="
            + WebUtility.UrlEncode(xml);
        // Only the scheme, host and port of the organization URL count toward the length. For
        // example, an authority of 28 characters plus a 32740-character path gives 32768, which
        // still goes as a GET; one more character switches to the batch path.
        int serviceRootLength = this.profile.OrganizationUrl.GetLeftPart(UriPartial.Authority).Length;
        int totalUrlLength = serviceRootLength + requestPath.Length;
        HttpRequestMessage request =
            new HttpRequestMessage(HttpMethod.Get, requestPath);
        try {
            request.Headers.Add("Prefer", Annotations);
            JObject result;
            if (totalUrlLength <= 32768) {
                HttpResponseMessage response = await this.SendAsync(request, token);
                using (response) {
                    result = await ReadJsonAsync(response, "FetchXML results", token);
                }
            }
            else if (totalUrlLength <= 65536) {
                // SendAsync is given the relative request path, but this request is serialized
                // into the batch body as its own message, so it is given an absolute address built
                // from the organization URL.
                request.RequestUri = new Uri(this.profile.OrganizationUrl, requestPath);
                result = await ReadBatchAsync(request, token);
            }
            else {
                throw new ConnectionException(
                    "The encoded FetchXML URL exceeds the Dataverse batch limit. Shorten the query.");
            }
            // Every element of value must be a JSON object; a missing array or a single scalar
            // element fails the whole page.
            if (result["value"] is not JArray rows
                || rows.Any(row => row is not JObject)) {
                throw new ConnectionException(
                    "Dataverse returned an invalid FetchXML row collection.");
            }
            JToken moreRecordsToken = result["@Microsoft.Dynamics.CRM.morerecords"];
            JToken cookieToken = result["@Microsoft.Dynamics.CRM.fetchxmlpagingcookie"];
            // More-records may be absent or a boolean, and the cookie may be absent, null or a
            // string; any other type is treated as a malformed reply rather than coerced.
            if ((moreRecordsToken != null && moreRecordsToken.Type != JTokenType.Boolean)
                || (cookieToken != null && cookieToken.Type != JTokenType.String
                    && cookieToken.Type != JTokenType.Null)) {
                throw new ConnectionException(
                    "Dataverse returned invalid FetchXML paging metadata.");
            }
            // Paging continues only when the flag is present and true. The explicit string cast
            // yields null for both an absent cookie and a JSON null.
            return new FetchXmlQueryPage(
                rows,
                moreRecordsToken?.Value<bool>() == true,
                (string)cookieToken);
        }
        finally {
            // Disposed here on every path, including after it was wrapped into the batch content.
            request.Dispose();
        }
    }

    /// <summary>
    /// Wraps a single GET in a multipart/mixed $batch POST and unpacks the single embedded
    /// response. The boundary is a fresh GUID so it cannot collide with text in the encoded query.
    /// </summary>
    private async Task<JObject> ReadBatchAsync(HttpRequestMessage request, CancellationToken token) {
        using HttpRequestMessage batch = new HttpRequestMessage(
            HttpMethod.Post,
            "/api/data/v9.2/$batch");
        MultipartContent content = new MultipartContent(
            "mixed",
            "batch_" + Guid.NewGuid().ToString("N"));
        batch.Content = content;
        // Each batch part must be an application/http message with binary transfer encoding;
        // HttpMessageContent writes the request line, headers and body of the inner request.
        HttpMessageContent operation = new HttpMessageContent(request);
        operation.Headers.ContentType =
            new MediaTypeHeaderValue("application/http");
        operation.Headers.Add("Content-Transfer-Encoding", "binary");
        content.Add(operation);
        HttpResponseMessage response = await this.SendAsync(batch, token);
        using (response) {
            EnsureSuccess(response, "FetchXML batch");
            try {
                MultipartMemoryStreamProvider multipart =
                    await response.Content.ReadAsMultipartAsync(token);
                try {
                    // Exactly one request was sent, so zero parts or several parts mean the reply
                    // cannot be matched to it.
                    if (multipart.Contents.Count != 1) {
                        throw new ConnectionException(
                            "Dataverse returned an unexpected number of FetchXML batch results.");
                    }
                    // ReadAsHttpResponseMessageAsync accepts only content typed application/http
                    // with msgtype=response. The part's own header is overwritten so parsing does
                    // not depend on what the server labeled it.
                    multipart.Contents[0].Headers.ContentType =
                        new MediaTypeHeaderValue("application/http") {
                            Parameters = {
                                new NameValueHeaderValue("msgtype", "response"),
                            },
                        };
                    using (HttpResponseMessage batchResponse =
                        await multipart.Contents[0].ReadAsHttpResponseMessageAsync(token)) {
                        return await ReadJsonAsync(
                            batchResponse,
                            "FetchXML results",
                            token);
                    }
                }
                finally {
                    // The parts are buffered in memory by the provider and are not owned by the
                    // response, so each one is disposed here whether parsing succeeded or failed.
                    foreach (HttpContent part in multipart.Contents) {
                        part.Dispose();
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException
                                       or IOException
                                       or InvalidOperationException
                                       or ArgumentException) {
                throw new ConnectionException(
                    "Dataverse returned an invalid FetchXML batch response.");
            }
        }
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        return this.connections.SendAsync(this.profile, request, token);
    }

    /// <summary>
    /// Checks the status first, then parses the body as exactly one JSON object and maps JSON and
    /// stream errors to ConnectionException using the caller's description.
    /// </summary>
    private static async Task<JObject> ReadJsonAsync(
        HttpResponseMessage response,
        string description,
        CancellationToken token) {
        EnsureSuccess(response, description);
        try {
            Stream stream = await response.Content.ReadAsStreamAsync(token);
            await using (stream) {
                // DateParseHandling.None keeps date-like strings as raw strings, so values such as
                // paging cookies and formatted fields pass through unchanged.
                using (StreamReader reader = new StreamReader(stream))
                using (JsonTextReader json = new JsonTextReader(reader) {
                    DateParseHandling = DateParseHandling.None,
                }) {
                    JObject result = await JObject.LoadAsync(json, token);
                    // A successful further read means content follows the first object; throwing
                    // JsonReaderException routes it through the same invalid-JSON message below.
                    if (await json.ReadAsync(token)) {
                        throw new JsonReaderException();
                    }
                    return result;
                }
            }
        }
        catch (JsonException) {
            throw new ConnectionException("Dataverse returned invalid JSON for " + description + ".");
        }
        catch (IOException) {
            throw new ConnectionException("The connection closed while reading Dataverse " + description + ".");
        }
    }

    private static void EnsureSuccess(HttpResponseMessage response, string description) {
        // A 401 gets its own exception so RunAsync can turn it into a sign-in hint; every other
        // non-success status becomes a ConnectionException that includes the numeric code.
        if (response.StatusCode == HttpStatusCode.Unauthorized) {
            throw new SignInRequiredException();
        }
        if (!response.IsSuccessStatusCode) {
            throw new ConnectionException(
                $"Dataverse could not retrieve {description} (HTTP {(int)response.StatusCode}).");
        }
    }
}

internal sealed class FetchXmlRunCommand {
    /// <summary>
    /// Both dependencies are lazy. The profile store is created only after the options and query
    /// files have been read, and the connection set only inside the try, so bad arguments fail
    /// without touching either.
    /// </summary>
    private Lazy<BraneNia.Connections.IEnvironmentProfileStore> profiles;
    private Lazy<BackendConnections> connections;

    public FetchXmlRunCommand(
        Lazy<BraneNia.Connections.IEnvironmentProfileStore> profiles, Lazy<BackendConnections> connections) {
        this.profiles = profiles;
        this.connections = connections;
    }

    internal CliCommand Command => new CliCommand(
        "run",
        "Run a FetchXML file and stream the query results.",
        "file",
        new CliOption[] {
            new CliOption("--environment", "<name>", false),
            new CliOption("--param", "<name=value>", false, true),
            new CliOption("--params-file", "<file.json>", false),
            new CliOption("--output", "<json|csv|markdown>", false),
            new CliOption("--output-file", "<path>", false),
            new CliOption("--expect-rows", "<count>", false),
        },
        this.RunAsync);

    /// <summary>
    /// Validates options, reads the query and its parameters, finds the profile, then streams all
    /// pages to the console or a file, checking the row count against --expect-rows when it is
    /// given.
    /// </summary>
    private async Task RunAsync(CommandContext context) {
        CancellationToken token = context.CancellationToken;
        IReadOnlyDictionary<string, string> options = context.Options;
        FetchXmlExportFormat format = options.GetValueOrDefault("--output") switch {
            null => FetchXmlExportFormat.Json,
            "json" => FetchXmlExportFormat.Json,
            "csv" => FetchXmlExportFormat.Csv,
            "markdown" => FetchXmlExportFormat.Markdown,
            _ => throw new ConnectionConfigurationException(
                "Use --output json, csv, or markdown."),
        };
        long? expectedRows = null;
        if (options.GetValueOrDefault("--expect-rows") is string expected) {
            // NumberStyles.None allows digits only, so "-1", "+5", " 5" and values above
            // long.MaxValue all fail and produce the nonnegative-integer message.
            if (!long.TryParse(expected, NumberStyles.None, CultureInfo.InvariantCulture, out long rows)) {
                throw new ConnectionConfigurationException(
                    "--expect-rows requires a nonnegative integer.");
            }
            expectedRows = rows;
        }
        string queryPath = Path.GetFullPath(context.Argument);
        string parametersPath = options.GetValueOrDefault("--params-file");
        string destination = options.GetValueOrDefault("--output-file");
        // Both sides are full paths before comparing, so relative spellings of the same file still
        // match. The comparison ignores case only on Windows, which stops the run from overwriting
        // its own query or parameters file.
        if (destination is not null) {
            destination = Path.GetFullPath(destination);
            StringComparison comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (string.Equals(destination, queryPath, comparison)
                || (parametersPath is not null
                    && string.Equals(
                        destination,
                        Path.GetFullPath(parametersPath),
                        comparison))) {
                throw new ConnectionConfigurationException(
                    "Choose an output file different from the query and parameters files.");
            }
        }

        FetchXmlRunInput input = await FetchXmlRunInput.ReadAsync(
            queryPath,
            parametersPath,
            context.GetRepeatedValues("--param"),
            token);
        EnvironmentProfile profile = await EnvironmentCommands.FindProfileAsync(
            this.profiles.Value,
            context);

        // Shared by both output paths; it throws only when an expected count was given and differs
        // from the actual count.
        void VerifyExpectedRows(long actual) {
            if (expectedRows is long expectedCount && actual != expectedCount) {
                throw new FetchXmlRowCountException(expectedCount, actual);
            }
        }

        try {
            FetchXmlQueryClient client = new FetchXmlQueryClient(
                this.connections.Value,
                profile);
            FetchXmlRun run = await client.StartAsync(input, token);
            // For console output the count is checked only after every row has been written. For a
            // file, the check is passed to SaveAllAsync as a callback.
            if (destination is null) {
                long actual = await FetchXmlResultExport.WriteAllAsync(
                    context.Output,
                    format,
                    run,
                    null,
                    token);
                VerifyExpectedRows(actual);
                return;
            }
            await FetchXmlResultExport.SaveAllAsync(
                destination,
                format,
                run,
                null,
                token,
                actual => VerifyExpectedRows(actual));
        }
        catch (SignInRequiredException) {
            // A profile without app authentication signs in interactively, so the hint names the
            // login command with this environment; otherwise the application token was refused.
            throw new ConnectionException(
                profile.AppAuthentication == null
                    ? "Run 'branenia env login --environment " + profile.Name + "' and retry."
                    : "Dataverse rejected the application token. Check the tenant and the Dataverse application user.");
        }
        catch (HttpRequestException) {
            throw new ConnectionException(
                "The Dataverse HTTP request failed while executing FetchXML.");
        }
        catch (InvalidOperationException exception) {
            // The exception's message is kept as the user-facing text.
            throw new ConnectionException(exception.Message);
        }
        catch (Exception exception) when (exception is FormatException or System.Xml.XmlException or OverflowException) {
            throw new ConnectionException(
                "Could not read the Dataverse FetchXML paging metadata.");
        }
    }
}

/// <summary>
/// Invariant formatting keeps both counts free of culture-specific digit grouping, so the message
/// reads the same on every machine.
/// </summary>
internal sealed class FetchXmlRowCountException : Exception {
    public FetchXmlRowCountException(long expected, long actual)
        : base(FormattableString.Invariant($"Expected {expected} FetchXML rows, but received {actual}.")) {
    }
}
