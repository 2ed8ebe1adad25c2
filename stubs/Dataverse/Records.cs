// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// Records of an entity set: GET with $select, $filter, $orderby, $top, $count, $expand; GET by key; POST, PATCH, DELETE; fetchXml.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DataverseStandIn;

public sealed record ApiRequest(string Method, string Path, Dictionary<string, string> Query, string Prefer, string IfMatch, string IfNoneMatch, string Body, string Host, JsonObject Caller);

public sealed record ApiResponse(int Status, JsonNode? Body, Dictionary<string, string>? Headers = null);

public sealed class ApiException(int status, string code, string message) : Exception(message)
{
    public int Status => status;
    public string Code => code;
}

public static partial class Records
{
    public static ApiResponse Handle(Store store, ApiRequest request)
    {
        var segments = request.Path.Split('/');
        var (name, key) = Segment(segments[0]);
        var table = store.BySet(name) ?? throw NotFound($"Resource not found for the segment '{name}'.");
        var row = key is null ? null : FindByKey(table, key) is { } found ? found
            : request.Method == "PATCH" && request.IfMatch != "*" ? null : throw Missing(table, key);
        if (segments.Length > 1) throw NotFound($"Resource not found for the segment '{segments[1]}'.");
        switch (request.Method)
        {
            case "GET" when row is not null:
                var single = Shape(store, table, row, request.Query, request);
                single.Insert(0, "@odata.context", $"https://{request.Host}{Dataverse.Root}/$metadata#{table.EntitySetName}/$entity");
                return new(200, single);
            case "GET" when request.Query.TryGetValue("fetchXml", out var fetchXml):
                return FetchXml.Run(store, table, fetchXml, request);
            case "GET": return Collection(store, table, table.Records, request);
            case "POST" when key is null:
                var created = new JsonObject();
                Apply(store, table, created, Body(request), true);
                table.Records.Add(created);
                return Written(store, table, created, request, 201);
            case "PATCH" when key is not null:
                if (row is not null && request.IfNoneMatch == "*") throw new ApiException(412, "0x80040237", "A record with matching key values already exists.");
                var target = row ?? new JsonObject();
                Apply(store, table, target, Body(request), row is null, key);
                if (row is null) table.Records.Add(target);
                return Written(store, table, target, request, row is null ? 201 : 200);
            case "DELETE" when row is not null:
                // Only the row itself is removed here. Dataverse would also apply the
                // relationships' cascade or restrict rules to related rows.
                table.Records.Remove(row);
                return new(204, null);
            default: throw new ApiException(405, "0x80060888", $"{request.Method} is not served on '{request.Path}'.");
        }
    }

    private static ApiResponse Written(Store store, Table table, JsonObject row, ApiRequest request, int representationStatus)
    {
        var headers = new Dictionary<string, string> { ["OData-EntityId"] = $"https://{request.Host}{Dataverse.Root}/{table.EntitySetName}({row[table.PrimaryIdAttribute]})" };
        return request.Prefer.Contains("return=representation")
            ? new(representationStatus, Shape(store, table, row, request.Query, request), headers)
            : new(204, null, headers);
    }

    private static JsonObject Body(ApiRequest request)
        => (request.Body.Length > 0 ? JsonNode.Parse(request.Body) as JsonObject : null) ?? throw new ApiException(400, "0x80048d19", "The request body must be a JSON object.");

    // Sets the body's properties (column names or name@odata.bind for lookups) on a row, checked against the columns.
    private static void Apply(Store store, Table table, JsonObject row, JsonObject body, bool create, string? key = null)
    {
        if (create)
        {
            foreach (var (name, value) in key is null ? [] : KeyValues(table, key)) row[name] = value?.ToString();
            row[table.PrimaryIdAttribute] ??= Guid.NewGuid().ToString();
            if (table.Attribute("createdon") is not null) row["createdon"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        foreach (var (property, value) in body.Where(pair => !pair.Key.Contains('@') || pair.Key.EndsWith("@odata.bind", StringComparison.Ordinal)))
        {
            Column? column;
            JsonNode? stored;
            if (property.EndsWith("@odata.bind", StringComparison.Ordinal))
            {
                var nav = Navigation.Find(store, table, property[..^"@odata.bind".Length]);
                column = nav is { Single: true } ? nav.Lookup! : throw Invalid(table, property);
                var (set, id) = Segment(value?.ToString().TrimStart('/') ?? "");
                var target = set == nav.Target.EntitySetName && id is not null ? FindByKey(nav.Target, id) : null;
                stored = target?[nav.Target.PrimaryIdAttribute]?.DeepClone() ?? throw NotFound($"The record '{value}' to bind to '{property}' was not found.");
            }
            else
            {
                column = table.ByWire(property) ?? table.Attribute(property) ?? throw Invalid(table, property);
                try { column.Coerce(Store.Raw(value)); }
                catch (FormatException) { throw new ApiException(400, "0x80048d19", $"Cannot convert the literal '{value}' to the expected type '{column.Edm}'."); }
                // Text length is not checked against MaxLength here, while Dataverse rejects a
                // string longer than the column allows.
                if (column.Options is { } options && column.Edm == "Edm.Int32" && value is not null && !options.ContainsKey(value.ToString()))
                    throw new ApiException(400, "0x8004431a", $"{value} is not a valid option for {column.LogicalName}.");
                stored = value?.DeepClone();
            }
            if (!(create ? column.IsValidForCreate : column.IsValidForUpdate) && column.LogicalName != table.PrimaryIdAttribute)
                throw new ApiException(400, "0x80048d19", $"The attribute '{column.LogicalName}' cannot be set on {(create ? "create" : "update")}.");
            row[column.LogicalName] = stored;
        }
        foreach (var altKey in table.Keys)
            if (altKey.KeyAttributes.All(name => row[name] is not null)
                && table.Records.Any(other => other != row && altKey.KeyAttributes.All(name => Store.Compare(Store.Raw(other[name]), Store.Raw(row[name])) == 0)))
                throw new ApiException(412, "0x80040237", $"A record with matching key values already exists ({altKey.LogicalName}).");
        store.Stamp(row);
    }

    private static ApiResponse Collection(Store store, Table table, IEnumerable<JsonObject> rows, ApiRequest request)
    {
        var query = request.Query;
        IEnumerable<JsonObject> selected = Filter(table, query.GetValueOrDefault("$filter"), rows);
        foreach (var order in (query.GetValueOrDefault("$orderby") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            var parts = order.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var column = Column(table, parts[0]);
            Comparison<JsonObject> compare = (a, b) => Store.Compare(column.Coerce(Store.Raw(a[column.LogicalName])), column.Coerce(Store.Raw(b[column.LogicalName]))) ?? (a[column.LogicalName] is null ? -1 : 1);
            selected = [.. selected.Order(Comparer<JsonObject>.Create(parts.Length > 1 && parts[1] == "desc" ? (a, b) => compare(b, a) : compare))];
        }
        var all = selected.ToList();
        // $top is applied, but odata.maxpagesize in Prefer is ignored. Every matching row comes
        // back in one page with no @odata.nextLink, whereas Dataverse pages the results.
        var page = query.TryGetValue("$top", out var top) ? all.Take(int.Parse(top, CultureInfo.InvariantCulture)) : all;
        var result = new JsonObject { ["@odata.context"] = $"https://{request.Host}{Dataverse.Root}/$metadata#{table.EntitySetName}" };
        // The count here is exact at any size, whereas Dataverse reports at most 5000.
        if (query.GetValueOrDefault("$count") == "true") result["@odata.count"] = all.Count;
        result["value"] = new JsonArray(page.Select(row => Shape(store, table, row, query, request)).ToArray());
        return new(200, result);
    }

    // A row as the Web API sends it: etag, the selected columns (wire names), annotations the Prefer header asks for, expanded navigations.
    public static JsonObject Shape(Store store, Table table, JsonObject row, Dictionary<string, string> query, ApiRequest request)
    {
        var result = new JsonObject { ["@odata.etag"] = $"W/\"{row["versionnumber"]}\"" };
        var columns = query.TryGetValue("$select", out var select)
            ? select.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(name => Column(table, name.Trim())).Append(table.Attribute(table.PrimaryIdAttribute)!).Distinct()
            : table.Attributes;
        foreach (var column in columns)
        {
            var value = row[column.LogicalName];
            result[column.Wire] = value?.DeepClone();
            Annotate(store, result, column.Wire, column, value, request);
        }
        foreach (var item in SplitTop(query.GetValueOrDefault("$expand") ?? "", ','))
        {
            int open = item.IndexOf('(');
            string name = (open < 0 ? item : item[..open]).Trim();
            var nav = Navigation.Find(store, table, name) ?? throw new ApiException(400, "0x80060888", $"Could not find a property named '{name}' on type 'Microsoft.Dynamics.CRM.{table.LogicalName}'.");
            var options = open < 0 ? new Dictionary<string, string>() : SplitTop(item[(open + 1)..^1], ';').Select(option => option.Split('=', 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1]);
            var related = nav.Related(row);
            if (nav.Single) result[name] = related.FirstOrDefault() is { } one ? Shape(store, nav.Target, one, options, request) : null;
            else result[name] = ((JsonObject)Collection(store, nav.Target, related, request with { Query = options }).Body!)["value"]!.DeepClone();
        }
        return result;
    }

    // The annotations the Prefer header asks for on one column's value: its formatted text, and a lookup's target table.
    public static void Annotate(Store store, JsonObject result, string key, Column column, JsonNode? value, ApiRequest request)
    {
        if (Annotated(request, "FormattedValue") && store.Formatted(column, value) is { } text) result[key + "@OData.Community.Display.V1.FormattedValue"] = text;
        if (column.IsLookup && value is not null && Annotated(request, "lookuplogicalname") && store.Find(column, Store.Raw(value)) is { } target)
            result[key + "@Microsoft.Dynamics.CRM.lookuplogicalname"] = target.Table.LogicalName;
    }

    public static bool Annotated(ApiRequest request, string name)
        => request.Prefer.Contains("odata.include-annotations") && (request.Prefer.Contains("\"*\"") || request.Prefer.Contains(name, StringComparison.OrdinalIgnoreCase));

    public static Column Column(Table table, string name)
        => table.ByWire(name) ?? table.Attribute(name) ?? throw new ApiException(400, "0x80060888", $"Could not find a property named '{name}' on type 'Microsoft.Dynamics.CRM.{table.LogicalName}'.");

    // Splits at a separator outside parentheses and quotes.
    public static List<string> SplitTop(string text, char separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\'') quoted = !quoted;
            else if (!quoted && c == '(') depth++;
            else if (!quoted && c == ')') depth--;
            else if (!quoted && depth == 0 && c == separator) { parts.Add(text[start..i]); start = i + 1; }
        }
        if (text.Length > start) parts.Add(text[start..]);
        return parts.Where(part => part.Trim().Length > 0).ToList();
    }

    // "accounts(…)" -> ("accounts", "…"); "accounts" -> ("accounts", null).
    public static (string Name, string? Key) Segment(string segment)
    {
        int open = segment.IndexOf('(');
        return open < 0 || !segment.EndsWith(')') ? (segment, null) : (segment[..open], segment[(open + 1)..^1]);
    }

    // A key: a GUID, or name=value pairs of an alternate key.
    private static IEnumerable<(string Name, object? Value)> KeyValues(Table table, string key)
    {
        if (Guid.TryParse(key, out var id)) return [(table.PrimaryIdAttribute, id)];
        var pairs = SplitTop(key, ',').Select(pair => pair.Split('=', 2)).Select(pair => (Name: pair[0].Trim(), Value: Literal(pair.ElementAtOrDefault(1)?.Trim() ?? ""))).ToList();
        if (!table.Keys.Any(altKey => altKey.KeyAttributes.Order().SequenceEqual(pairs.Select(pair => pair.Name).Order())))
            throw new ApiException(400, "0x80060888", $"The key '{key}' is neither the primary key nor an alternate key of {table.LogicalName}.");
        return pairs;
    }

    private static JsonObject? FindByKey(Table table, string key)
    {
        var values = KeyValues(table, key).Select(pair => (Column: Column(table, pair.Name), pair.Value)).ToList();
        return table.Records.Find(row => values.All(pair => Store.Compare(pair.Column.Coerce(Store.Raw(row[pair.Column.LogicalName])), pair.Column.Coerce(pair.Value)) == 0));
    }

    public static ApiException NotFound(string message) => new(404, "0x80060888", message);
    private static ApiException Missing(Table table, string key) => new(404, "0x80040217", $"{table.LogicalName} With Ids = {key} Does Not Exist");
    private static ApiException Invalid(Table table, string property) => new(400, "0x80048d19", $"Invalid property '{property}' was found in entity 'Microsoft.Dynamics.CRM.{table.LogicalName}'.");
}
