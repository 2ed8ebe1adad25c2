// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// GET /{set}?fetchXml=...: evaluates the query over the records: entity, attribute/all-attributes (with alias), filter and
// condition (nested, and/or, entityname), order, link-entity inner/outer (nested, alias.column values), distinct, top,
// count/page/paging-cookie with the morerecords and fetchxmlpagingcookie annotations, and formatted values.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DataverseStandIn;

public static class FetchXml
{
    // One result row while joining: each alias ("" for the root entity) with its table and row (null for an outer miss).
    private sealed class Joined : Dictionary<string, (Table Table, JsonObject? Row)> { }

    public static ApiResponse Run(Store store, Table table, string fetchXml, ApiRequest request)
    {
        XElement fetch;
        try { fetch = XElement.Parse(fetchXml); }
        catch (XmlException error) { throw Invalid("The FetchXML is not well-formed: " + error.Message); }
        var entity = fetch.Name == "fetch" ? fetch.Element("entity") : null;
        if (entity is null || (string?)entity.Attribute("name") != table.LogicalName)
            throw Invalid($"The FetchXML entity must be '{table.LogicalName}' for the entity set '{table.EntitySetName}'.");

        // Every link-entity gets its alias (Dataverse names an unnamed one after its table and a number) and its table.
        var tables = new Dictionary<string, Table> { [""] = table };
        int unnamed = 0;
        foreach (var link in entity.Descendants("link-entity"))
        {
            var target = store.ByName((string?)link.Attribute("name") ?? "") ?? throw Invalid($"The entity '{link.Attribute("name")}' does not exist.");
            if (link.Attribute("alias") is null) link.SetAttributeValue("alias", target.LogicalName + ++unnamed);
            tables[(string)link.Attribute("alias")!] = target;
        }
        var output = new List<(string Alias, Column Column, string Name)>();
        Columns("", entity, tables, output);
        var rows = Rows(tables, "", entity, table.Records.Select(record => new Joined { [""] = (table, record) }).ToList());
        bool distinct = (string?)fetch.Attribute("distinct") == "true";
        if (!distinct && !output.Any(item => item.Alias == "" && item.Column.LogicalName == table.PrimaryIdAttribute))
            output.Insert(0, ("", table.Attribute(table.PrimaryIdAttribute)!, table.PrimaryIdAttribute));

        // Orders apply from the last to the first on a stable sort, so the first order wins and ties keep store order.
        foreach (var order in entity.Elements("order").Reverse())
        {
            var column = Attribute(table, (string?)order.Attribute("attribute"));
            int sign = (string?)order.Attribute("descending") == "true" ? -1 : 1;
            rows = [.. rows.Order(Comparer<Joined>.Create((a, b) => sign * Order(column, a[""].Row, b[""].Row)))];
        }

        var shaped = rows.Select(row => Shape(store, row, output, request)).ToList();
        if (distinct)
            shaped = shaped.DistinctBy(row => new JsonObject(row.Where(pair => pair.Key != "@odata.etag")
                .Select(pair => KeyValuePair.Create(pair.Key, pair.Value?.DeepClone()))).ToJsonString()).ToList();

        int? top = Number(fetch, "top");
        int count = Number(fetch, "count") ?? 5000;
        int start = 0;
        if (top is null)
        {
            start = (Number(fetch, "page") ?? 1) - 1;
            start = checked(start * count);
            if ((string?)fetch.Attribute("paging-cookie") is { Length: > 0 } cookie
                && XElement.Parse(cookie).Element(table.PrimaryIdAttribute)?.Attribute("last")?.Value is { } last)
            {
                int after = rows.FindIndex(row => Same(row[""].Row![table.PrimaryIdAttribute], last));
                if (after >= 0) start = after + 1;
            }
        }
        var page = shaped.Skip(start).Take(top ?? count).ToList();
        bool more = top is null && start + page.Count < shaped.Count;

        var result = new JsonObject { ["@odata.context"] = $"https://{request.Host}{Dataverse.Root}/$metadata#{table.EntitySetName}" };
        if (Records.Annotated(request, "fetchxmlpagingcookie") && page.Count > 0)
        {
            string pageNumber = ((start / count) + 1).ToString(CultureInfo.InvariantCulture);
            string inner = new XElement("cookie", new XAttribute("page", pageNumber),
                new XElement(table.PrimaryIdAttribute,
                    new XAttribute("last", "{" + page[^1][table.PrimaryIdAttribute]?.ToString().ToUpperInvariant() + "}"),
                    new XAttribute("first", "{" + page[0][table.PrimaryIdAttribute]?.ToString().ToUpperInvariant() + "}")))
                .ToString(SaveOptions.DisableFormatting);
            result["@Microsoft.Dynamics.CRM.fetchxmlpagingcookie"] = new XElement("cookie",
                new XAttribute("pagingcookie", Uri.EscapeDataString(Uri.EscapeDataString(inner))),
                new XAttribute("istracking", "False")).ToString(SaveOptions.DisableFormatting);
        }
        if (Records.Annotated(request, "morerecords")) result["@Microsoft.Dynamics.CRM.morerecords"] = more;
        result["value"] = new JsonArray(page.Select(row => (JsonNode)row).ToArray());
        return new(200, result);
    }

    // The output columns of an entity or link-entity element and of its links, in document order.
    private static void Columns(string alias, XElement element, Dictionary<string, Table> tables, List<(string Alias, Column Column, string Name)> output)
    {
        var table = tables[alias];
        string prefix = alias == "" ? "" : alias + ".";
        foreach (var child in element.Elements())
        {
            if (child.Name == "all-attributes")
                output.AddRange(table.Attributes.Select(column => (alias, column, prefix + column.LogicalName)));
            else if (child.Name == "attribute")
            {
                var column = Attribute(table, (string?)child.Attribute("name"));
                output.Add((alias, column, (string?)child.Attribute("alias") ?? prefix + column.LogicalName));
            }
            else if (child.Name == "link-entity")
                Columns((string)child.Attribute("alias")!, child, tables, output);
        }
    }

    // The rows of one entity or link-entity element: its links joined to the given rows, then its filters.
    private static List<Joined> Rows(Dictionary<string, Table> tables, string alias, XElement element, List<Joined> rows)
    {
        var table = tables[alias];
        foreach (var link in element.Elements("link-entity"))
        {
            string linkAlias = (string)link.Attribute("alias")!;
            var target = tables[linkAlias];
            var from = Attribute(target, (string?)link.Attribute("from"));
            var to = Attribute(table, (string?)link.Attribute("to"));
            string type = (string?)link.Attribute("link-type") ?? "inner";
            if (type is not ("inner" or "outer"))
                throw Invalid($"The link-type '{type}' is not supported.");
            var joined = new List<Joined>();
            foreach (var row in rows)
            {
                var key = to.Coerce(Store.Raw(row[alias].Row?[to.LogicalName]));
                var matches = key is null ? [] : target.Records
                    .Where(other => Store.Compare(from.Coerce(Store.Raw(other[from.LogicalName])), key) == 0)
                    .Select(other => With(row, linkAlias, target, other)).ToList();
                // The link's own filters and nested links decide which linked rows count.
                matches = Rows(tables, linkAlias, link, matches);
                if (matches.Count > 0) joined.AddRange(matches);
                else if (type == "outer") joined.Add(With(row, linkAlias, target, null));
            }
            rows = joined;
        }
        foreach (var filter in element.Elements("filter"))
            rows = rows.Where(Filter(tables, alias, filter)).ToList();
        return rows;
    }

    private static Joined With(Joined row, string alias, Table table, JsonObject? record)
    {
        var copy = new Joined();
        foreach (var pair in row) copy[pair.Key] = pair.Value;
        copy[alias] = (table, record);
        return copy;
    }

    private static Func<Joined, bool> Filter(Dictionary<string, Table> tables, string alias, XElement filter)
    {
        var tests = filter.Elements().Select(child => child.Name.LocalName switch
        {
            "condition" => Condition(tables, alias, child),
            "filter" => Filter(tables, alias, child),
            var other => throw Invalid($"The element '{other}' is not valid inside a filter."),
        }).ToList();
        return (string?)filter.Attribute("type") == "or"
            ? row => tests.Count == 0 || tests.Any(test => test(row))
            : row => tests.All(test => test(row));
    }

    private static Func<Joined, bool> Condition(Dictionary<string, Table> tables, string alias, XElement condition)
    {
        string on = (string?)condition.Attribute("entityname") ?? alias;
        string op = (string?)condition.Attribute("operator") ?? "eq";
        string attributeName = (string?)condition.Attribute("attribute") ?? "";
        var values = condition.Elements("value").Select(value => value.Value).ToList();
        if (condition.Attribute("value") is { } single) values.Insert(0, single.Value);

        var column = Attribute(tables.GetValueOrDefault(on) ?? throw Invalid($"The condition names an unknown entity '{on}'."), attributeName);
        object? Value(Joined row) => column.Coerce(Store.Raw(row.GetValueOrDefault(on).Row?[column.LogicalName]));
        object? Literal(string text)
        {
            try { return column.Coerce(text); }
            catch (FormatException) { throw Invalid($"The value '{text}' does not fit the type of '{column.LogicalName}'."); }
        }
        int? Compare(Joined row, string text) => Store.Compare(Value(row), Literal(text));
        bool Like(Joined row, string pattern) => Value(row)?.ToString() is { } text
            && Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        DateTimeOffset Today() => new(DateTime.UtcNow.Date, TimeSpan.Zero);
        int Days() => int.Parse(values.FirstOrDefault() ?? "0", CultureInfo.InvariantCulture);
        string First() => values.FirstOrDefault() ?? throw Invalid($"The operator '{op}' needs a value.");

        return op switch
        {
            "eq" or "ne" or "neq" or "gt" or "ge" or "lt" or "le" => row => Records.Matches(op, Compare(row, First())) ?? false,
            "null" => row => Value(row) is null,
            "not-null" => row => Value(row) is not null,
            "like" => row => Like(row, First()),
            "not-like" => row => !Like(row, First()),
            "begins-with" => row => Like(row, First() + "%"),
            "not-begin-with" => row => !Like(row, First() + "%"),
            "ends-with" => row => Like(row, "%" + First()),
            "not-end-with" => row => !Like(row, "%" + First()),
            "in" => row => values.Any(value => Compare(row, value) == 0),
            "not-in" => row => !values.Any(value => Compare(row, value) == 0),
            "between" when values.Count == 2 => row => Compare(row, values[0]) >= 0 && Compare(row, values[1]) <= 0,
            "not-between" when values.Count == 2 => row => Compare(row, values[0]) < 0 || Compare(row, values[1]) > 0,
            "today" => row => Value(row) is DateTimeOffset t && t >= Today() && t < Today().AddDays(1),
            "last-x-days" => row => Value(row) is DateTimeOffset t && t >= Today().AddDays(-Days()) && t <= DateTimeOffset.UtcNow,
            "next-x-days" => row => Value(row) is DateTimeOffset t && t >= DateTimeOffset.UtcNow && t < Today().AddDays(Days() + 1),
            _ => throw Invalid($"The condition operator '{op}' is not valid here."),
        };
    }

    // A row as the Web API sends FetchXML results: etag, non-null values under their output names, annotations asked for.
    private static JsonObject Shape(Store store, Joined row, List<(string Alias, Column Column, string Name)> output, ApiRequest request)
    {
        var result = new JsonObject { ["@odata.etag"] = $"W/\"{row[""].Row!["versionnumber"]}\"" };
        foreach (var (alias, column, name) in output)
        {
            var value = row.TryGetValue(alias, out var entry) ? entry.Row?[column.LogicalName] : null;
            if (value is null) continue;
            string key = alias == "" && name == column.LogicalName ? column.Wire : name;
            result[key] = value.DeepClone();
            if (Records.Annotated(request, "FormattedValue") && store.Formatted(column, value) is { } text)
                result[key + "@OData.Community.Display.V1.FormattedValue"] = text;
            if (column.IsLookup && Records.Annotated(request, "lookuplogicalname") && store.Find(column, Store.Raw(value)) is { } target)
                result[key + "@Microsoft.Dynamics.CRM.lookuplogicalname"] = target.Table.LogicalName;
        }
        return result;
    }

    private static int Order(Column column, JsonObject? a, JsonObject? b)
    {
        var left = column.Coerce(Store.Raw(a?[column.LogicalName]));
        var right = column.Coerce(Store.Raw(b?[column.LogicalName]));
        // Nulls sort first, as in Dataverse ascending order.
        return Store.Compare(left, right) ?? (left is null ? -1 : 1);
    }

    private static bool Same(JsonNode? id, string cookieId)
        => Guid.TryParse(id?.ToString(), out var left) && Guid.TryParse(cookieId.Trim('{', '}'), out var right) && left == right;

    private static Column Attribute(Table table, string? name)
        => table.Attribute(name ?? "") ?? throw Invalid($"'{table.LogicalName}' entity doesn't contain attribute with Name = '{name}'.");

    private static int? Number(XElement fetch, string name)
        => fetch.Attribute(name) is { } attribute
            ? int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0
                ? value : throw Invalid($"The FetchXML '{name}' attribute must be a positive integer.")
            : null;

    private static ApiException Invalid(string message) => new(400, "0x80041103", message);
}
