/*
 * The explorer's Dataverse Web API reads, made through `branenia backend serve` (operation "request"):
 * the back end signs in for the environment's profile, sends the request and streams the response body
 * over a local pipe that this side reads to its end. Tokens never reach Visual Studio. The JSON that
 * comes back is turned into the explorer records (ExplorerTable, ExplorerTableChildren, ExplorerSolution).
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.Environments;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Exported for MEF composition; besides the back-end connection it keeps no state, so calls do
    /// not depend on one another or on their order.
    /// </summary>
    [Export]
    internal sealed class CliWebApiTransport
    {
        /// <summary>
        /// Prefix that SendAsync adds to relative paths; absolute next links do not get it because
        /// they already carry the full path and query.
        /// </summary>
        private const string Root = "/api/data/v9.2/";
        /// <summary>
        /// Columns selected for each table row of ListTablesAsync; ToTable reads these same eleven
        /// names, so a column added here needs a matching read there.
        /// </summary>
        private const string TableColumns = "MetadataId,LogicalName,SchemaName,EntitySetName,DisplayName,Description,TableType,PrimaryIdAttribute,PrimaryNameAttribute,OwnershipType,ModifiedOn";
        /// <summary>
        /// The $expand clause of ReadTableChildrenAsync: one request brings the table's attributes,
        /// its three relationship collections and its keys, each trimmed by $select to the
        /// properties the column, relation and key mappings read.
        /// </summary>
        private const string Expansion =
            "Attributes($select=LogicalName,SchemaName,AttributeType,AttributeTypeName,DisplayName,Description,IsPrimaryId,IsPrimaryName,IsCustomAttribute,ModifiedOn)," +
            "ManyToOneRelationships($select=SchemaName,ReferencedEntity,ReferencedAttribute,ReferencingEntity,ReferencingAttribute,ReferencedEntityNavigationPropertyName,ReferencingEntityNavigationPropertyName)," +
            "OneToManyRelationships($select=SchemaName,ReferencedEntity,ReferencedAttribute,ReferencingEntity,ReferencingAttribute,ReferencedEntityNavigationPropertyName,ReferencingEntityNavigationPropertyName)," +
            "ManyToManyRelationships($select=SchemaName,Entity1LogicalName,Entity2LogicalName,IntersectEntityName,Entity1IntersectAttribute,Entity2IntersectAttribute)," +
            "Keys($select=LogicalName,SchemaName,DisplayName,KeyAttributes)";

        /// <summary>
        /// The link to `branenia backend serve`; SendAsync passes each request through it.
        /// </summary>
        private readonly BackendServeConnection _backend;

        [ImportingConstructor]
        public CliWebApiTransport(BackendServeConnection backend) => _backend = backend;

        /// <summary>
        /// Lists table definitions sorted by display name. A logicalName narrows the server read to
        /// that table through $filter; a solutionId narrows the result on this side, after every
        /// page is read, to tables whose MetadataId is among the solution's component object ids.
        /// </summary>
        public async Task<ExplorerTable[]> ListTablesAsync(DataverseEnvironment environment, string logicalName, CancellationToken cancellationToken, Guid? solutionId = null)
        {
            var path = "EntityDefinitions?$select=" + TableColumns;
            // RequireName runs before the name goes inside the quoted OData literal, so a name
            // with a quote or space throws ArgumentException instead of becoming part of the
            // query.
            if (!string.IsNullOrEmpty(logicalName))
                path += "&$filter=LogicalName eq '" + RequireName(logicalName) + "'";
            // Select is lazy: ToTable runs only when the final ToArray enumerates, so the solution
            // filter below works on the mapped records without an extra copy.
            var tables = (await GetValuesAsync(environment, path, cancellationToken).ConfigureAwait(false)).Select(ToTable);
            if (solutionId is { } solution)
            {
                // Component type 1 is a table; its object id is the table's MetadataId.
                var components = await GetValuesAsync(environment,
                    "solutioncomponents?$select=objectid&$filter=componenttype eq 1 and _solutionid_value eq " + solution.ToString("D"), cancellationToken).ConfigureAwait(false);
                // A HashSet gives constant-time lookups while each table is checked; component
                // rows without an objectid contribute Guid.Empty.
                var ids = new HashSet<Guid>(components.Select(component => (Guid?)component["objectid"] ?? Guid.Empty));
                // When a solution is given, a table whose MetadataId is null is dropped, since the
                // pattern only matches a non-null id.
                tables = tables.Where(table => table.MetadataId is { } id && ids.Contains(id));
            }
            // Case is ignored, so display names "contact", "Bank", "Account" come out as Account,
            // Bank, contact.
            return tables.OrderBy(table => table.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Reads one table's definition with its columns, relationships and keys in a single
        /// expanded request and maps each group into sorted explorer records; a name failing
        /// RequireName throws before any request is sent.
        /// </summary>
        public async Task<ExplorerTableChildren> ReadTableChildrenAsync(DataverseEnvironment environment, string logicalName, CancellationToken cancellationToken)
        {
            var name = RequireName(logicalName);
            var table = await GetAsync(environment,
                "EntityDefinitions(LogicalName='" + name + "')?$select=LogicalName,DisplayName,Description,TableType,PrimaryIdAttribute&$expand=" + Expansion, cancellationToken).ConfigureAwait(false);
            // A column's display name falls back to its logical name, and its type prefers the
            // Value inside AttributeTypeName, using AttributeType when that object or its Value is
            // missing. Columns sort by display name, ignoring case.
            var columns = Items(table, "Attributes").Select(column => new ExplorerColumn(
                    (string)column["LogicalName"], (string)column["SchemaName"], Label(column["DisplayName"]) ?? (string)column["LogicalName"], Label(column["Description"]),
                    (string)column["AttributeTypeName"]?["Value"] ?? (string)column["AttributeType"], (bool?)column["IsPrimaryId"], (bool?)column["IsPrimaryName"],
                    (bool?)column["IsCustomAttribute"], (DateTime?)column["ModifiedOn"]))
                .OrderBy(column => column.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
            // Many-to-one and one-to-many rows share ToRelation. Many-to-many rows have no
            // referenced or referencing attributes, so those slots get null, the Entity1 and
            // Entity2 names fill the entity slots, and the intersect table and its two attributes
            // are passed instead. The result sorts by Kind in enum order, then by schema name
            // ignoring case, with a null schema name sorting as empty, that is first within its
            // kind.
            var relations = Items(table, "ManyToOneRelationships").Select(relation => ToRelation(relation, ExplorerRelationKind.ManyToOne))
                .Concat(Items(table, "OneToManyRelationships").Select(relation => ToRelation(relation, ExplorerRelationKind.OneToMany)))
                .Concat(Items(table, "ManyToManyRelationships").Select(relation => new ExplorerRelation(ExplorerRelationKind.ManyToMany, (string)relation["SchemaName"],
                    (string)relation["Entity1LogicalName"], null, (string)relation["Entity2LogicalName"], null, (string)relation["IntersectEntityName"],
                    Entity1IntersectAttribute: (string)relation["Entity1IntersectAttribute"], Entity2IntersectAttribute: (string)relation["Entity2IntersectAttribute"])))
                .OrderBy(relation => relation.Kind).ThenBy(relation => relation.SchemaName ?? "", StringComparer.OrdinalIgnoreCase).ToArray();
            // KeyAttributes is read as a string array; a missing or null value becomes an empty
            // array. Keys sort by logical name ignoring case, a null name sorting first.
            var keys = Items(table, "Keys").Select(key => new ExplorerKey((string)key["LogicalName"], (string)key["SchemaName"],
                    Label(key["DisplayName"]) ?? (string)key["LogicalName"], key["KeyAttributes"]?.ToObject<string[]>() ?? new string[0]))
                .OrderBy(key => key.LogicalName ?? "", StringComparer.OrdinalIgnoreCase).ToArray();
            // The table's DisplayName and Description go through Label, so either is null when
            // there is neither a user label nor any non-blank localized label.
            var metadata = new ExplorerTableMetadata(columns, relations, keys, Label(table["DisplayName"]), (string)table["TableType"], Label(table["Description"]), (string)table["PrimaryIdAttribute"]);
            // The tree shows a table's columns, relationships and keys only: its forms and views are not read.
            return new ExplorerTableChildren(metadata, Array.Empty<ExplorerForm>(), Array.Empty<ExplorerView>());
        }

        /// <summary>
        /// Lists visible solutions, ordered by friendly name on the server; a row without a
        /// solutionid gets Guid.Empty.
        /// </summary>
        public async Task<ExplorerSolution[]> ListSolutionsAsync(DataverseEnvironment environment, CancellationToken cancellationToken)
        {
            var solutions = await GetValuesAsync(environment, "solutions?$select=solutionid,friendlyname,uniquename&$filter=isvisible eq true&$orderby=friendlyname", cancellationToken).ConfigureAwait(false);
            return solutions.Select(solution => new ExplorerSolution((Guid?)solution["solutionid"] ?? Guid.Empty, (string)solution["friendlyname"], (string)solution["uniquename"])).ToArray();
        }

        /// <summary>Every row of a collection read, following @odata.nextLink.</summary>
        internal async Task<List<JObject>> GetValuesAsync(DataverseEnvironment environment, string path, CancellationToken cancellationToken)
        {
            // Rows of every page collect here in page order.
            var rows = new List<JObject>();
            // Starts from the given relative path, then follows each absolute @odata.nextLink,
            // which SendAsync reduces to its path and query; the loop ends at the first page
            // without a next link, so a result costs one round trip per page.
            for (var next = path; next is not null;)
            {
                var page = await GetAsync(environment, next, cancellationToken).ConfigureAwait(false);
                // Items yields nothing for a page with no value array, so such a page adds no rows
                // and does not throw.
                rows.AddRange(Items(page, "value"));
                next = (string)page["@odata.nextLink"];
            }
            return rows;
        }

        /// <summary>GET of a path under the Web API root (or an absolute next link) through the back end.</summary>
        internal async Task<JObject> GetAsync(DataverseEnvironment environment, string path, CancellationToken cancellationToken)
        {
            // Headers go as {name: [values]}, the shape SendAsync passes on; Prefer with
            // odata.include-annotations="*" asks Dataverse to add annotation properties, such as
            // formatted values, to the rows.
            var (status, _, body) = await SendAsync(environment, "GET", path, new JObject
            {
                ["Accept"] = new JArray("application/json"),
                ["OData-MaxVersion"] = new JArray("4.0"),
                ["OData-Version"] = new JArray("4.0"),
                ["Prefer"] = new JArray("odata.include-annotations=\"*\""),
            }, null, cancellationToken).ConfigureAwait(false);
            // StreamReader decodes as UTF-8 by default and honours a byte order mark if the body
            // has one.
            var text = new StreamReader(new MemoryStream(body)).ReadToEnd();
            // Any status outside 200 to 299 throws, including the 0 that SendAsync returns when
            // the back end's answer has no status.
            if (status < 200 || status > 299)
            {
                // The message comes from a body shaped {error:{message}} when it parses. Example:
                // 404 with message "Not found" gives "Dataverse answered HTTP 404: Not found";
                // with no such body the text ends after the status with a period.
                var message = TryParse(text)?["error"]?["message"];
                throw new InvalidOperationException($"Dataverse answered HTTP {status}" + (message is null ? "." : ": " + message));
            }
            // A 2xx reply with an empty or non-JSON body, such as a 204, throws here, so GetAsync
            // fits only reads that return a JSON object.
            return TryParse(text) ?? throw new InvalidOperationException("Dataverse returned no JSON.");
        }

        /// <summary>
        /// Any request to a path under the Web API root (or an absolute URL of the organization) through the back end: the
        /// body, when given, goes up the pipe, and the answer's status, headers {name: [values]} and body come back.
        /// </summary>
        internal async Task<(int Status, JObject Headers, byte[] Body)> SendAsync(DataverseEnvironment environment, string method, string path,
            JObject headers, byte[] body, CancellationToken cancellationToken)
        {
            // An absolute URL keeps only its path and query, dropping scheme and host, so the host
            // comes only from the organizationUrl sent below; a relative path such as "solutions"
            // becomes "/api/data/v9.2/solutions".
            if (Uri.TryCreate(path, UriKind.Absolute, out var absolute))
                path = absolute.PathAndQuery;
            else
                path = Root + path;
            // Set by the progress callback when the back end names its pipe; if no pipe message
            // arrives it stays null and the body comes back empty.
            Task<byte[]> response = null;
            // The back end's final answer carries status and headers, while the body travels
            // separately over the pipe. upload and contentLength tell it whether body bytes follow
            // and how many; contentLength is null when there is no body.
            var answer = await _backend.SendAsync(new JObject
            {
                ["operation"] = "request",
                ["environment"] = environment.Name,
                ["organizationUrl"] = environment.Url,
                ["method"] = method,
                ["path"] = path,
                ["headers"] = headers,
                ["upload"] = body is not null,
                ["contentLength"] = body?.Length,
            }, cancellationToken, progress =>
            {
                // The pipe exchange starts on the thread pool, so the callback returns at once and
                // the connect, upload and read run alongside the rest of the back-end exchange;
                // the read is awaited only after the final answer.
                if ((string)progress["kind"] == "pipe")
                    response = Task.Run(() => ExchangeAsync((string)progress["pipe"], body, cancellationToken));
            }).ConfigureAwait(false);
            // A missing status becomes 0, which GetAsync treats as a failure, and missing or
            // non-object headers become an empty object.
            return ((int?)answer["status"] ?? 0, answer["headers"] as JObject ?? new JObject(),
                response is null ? new byte[0] : await response.ConfigureAwait(false));
        }

        private static async Task<byte[]> ExchangeAsync(string name, byte[] body, CancellationToken cancellationToken)
        {
            // A pipe on the local machine, opened both ways: the request body goes up and the
            // response body comes down over the same stream.
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits until the back end's end of the pipe accepts the connection, or the token
            // cancels.
            await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
            if (body is not null)
                await pipe.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
            using var received = new MemoryStream();
            // Reads until the back end closes its end; the whole response is buffered in memory
            // before it is returned.
            await pipe.CopyToAsync(received).ConfigureAwait(false);
            return received.ToArray();
        }

        /// <summary>
        /// Returns null rather than throwing for blank text, malformed JSON or a top-level value
        /// that is not an object, such as an array.
        /// </summary>
        private static JObject TryParse(string text)
        {
            try { return string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text); }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }

        /// <summary>
        /// Accepts only ASCII letters, digits and underscore: "new_project" passes, "a b" throws
        /// ArgumentException. An empty string passes because All is true when there are no
        /// characters, and a null name throws from All itself.
        /// </summary>
        private static string RequireName(string name) =>
            name.All(character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
                ? name : throw new ArgumentException("Expected a Dataverse table logical name.", nameof(name));

        /// <summary>
        /// Yields the object elements of an array property; a missing or non-array property yields
        /// nothing, and non-object elements are skipped.
        /// </summary>
        private static IEnumerable<JObject> Items(JToken parent, string name) => (parent[name] as JArray ?? new JArray()).OfType<JObject>();

        /// <summary>
        /// A non-empty user-localized label wins; otherwise the first non-blank entry of
        /// LocalizedLabels, else null. Example: UserLocalizedLabel "" with LocalizedLabels ["",
        /// "Account"] gives "Account".
        /// </summary>
        private static string Label(JToken label) =>
            (string)(label?["UserLocalizedLabel"] as JObject)?["Label"] is { Length: > 0 } text ? text
                : (label?["LocalizedLabels"] as JArray)?.Select(localized => (string)localized["Label"]).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));

        /// <summary>
        /// Arguments follow the ExplorerTable constructor's order; the display name falls back to
        /// the logical name.
        /// </summary>
        private static ExplorerTable ToTable(JObject table) => new(
            (Guid?)table["MetadataId"], (string)table["LogicalName"], (string)table["SchemaName"], (string)table["EntitySetName"],
            Label(table["DisplayName"]) ?? (string)table["LogicalName"], Label(table["Description"]), (string)table["TableType"],
            (string)table["PrimaryIdAttribute"], (string)table["PrimaryNameAttribute"], (string)table["OwnershipType"], (DateTime?)table["ModifiedOn"]);

        /// <summary>
        /// The null fills the intersect-entity slot, which only many-to-many relations use.
        /// </summary>
        private static ExplorerRelation ToRelation(JObject relation, ExplorerRelationKind kind) => new(kind, (string)relation["SchemaName"],
            (string)relation["ReferencedEntity"], (string)relation["ReferencedAttribute"], (string)relation["ReferencingEntity"], (string)relation["ReferencingAttribute"], null,
            (string)relation["ReferencedEntityNavigationPropertyName"], (string)relation["ReferencingEntityNavigationPropertyName"]);
    }
}
