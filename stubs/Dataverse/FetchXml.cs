// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// GET {set}?fetchXml=: entity, attribute/all-attributes, filter/condition, order, link-entity (inner, outer), top, count/page/paging-cookie, distinct.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Joined = System.Collections.Generic.Dictionary<string, System.Text.Json.Nodes.JsonObject?>;

namespace DataverseStandIn;

public static class FetchXml
{
    public static ApiResponse Run(Store store, Table table, string xml, ApiRequest request)
    {
        XElement fetch;
        try { fetch = XElement.Parse(xml); }
        catch (XmlException e) { throw Invalid("The FetchXML is not well-formed: " + e.Message); }
        var entity = fetch.Element("entity") ?? throw Invalid("The FetchXML has no entity element.");
        if ((string?)entity.Attribute("name") != table.LogicalName) throw Invalid($"The FetchXML entity '{(string?)entity.Attribute("name")}' does not match the entity set '{table.EntitySetName}'.");
        // Aggregate FetchXML is refused with a 400 here, whereas Dataverse evaluates it: it groups
        // rows and computes count, sum, avg, min and max columns.
        if ((string?)fetch.Attribute("aggregate") == "true") throw Invalid("Aggregate FetchXML is not served by the Dataverse stand-in.");

        var tables = new Dictionary<string, Table> { [""] = table };
        var columns = new List<(string Alias, Column Column, string Key)>();
        var orders = new List<(string Alias, Column Column, bool Descending)>();
        List<Joined> rows = table.Records.Select(row => new Joined { [""] = row }).ToList();
        rows = Entity(store, entity, "", table, rows, tables, columns, orders);
        if (entity.Element("filter") is { } filter) rows = rows.Where(Predicate(filter, "", tables)).ToList();

        IEnumerable<Joined> ordered = rows;
        foreach (var (alias, column, descending) in Enumerable.Reverse(orders))
        {
            int Compare(Joined a, Joined b) => (descending ? -1 : 1) * (Store.Compare(Value(a, alias, column), Value(b, alias, column)) ?? (a[alias]?[column.LogicalName] is null ? -1 : 1));
            ordered = ordered.ToList().Order(Comparer<Joined>.Create(Compare));
        }
        var shaped = ordered.Select(row => Shape(store, row, table, columns, request)).ToList();
        if ((string?)fetch.Attribute("distinct") == "true") shaped = shaped.DistinctBy(row => row.ToJsonString()).ToList();

        var result = new JsonObject { ["@odata.context"] = $"https://{request.Host}{Dataverse.Root}/$metadata#{table.EntitySetName}" };
        List<JsonObject> page;
        if (fetch.Attribute("top") is { } top) page = shaped.Take((int)top).ToList();
        else
        {
            int size = (int?)fetch.Attribute("count") ?? 5000, number = (int?)fetch.Attribute("page") ?? 1;
            page = shaped.Skip((number - 1) * size).Take(size).ToList();
            bool more = shaped.Count > number * size;
            if (Records.Annotated(request, "morerecords")) result["@Microsoft.Dynamics.CRM.morerecords"] = more;
            if (Records.Annotated(request, "fetchxmlpagingcookie") && page.Count > 0)
            {
                string id(JsonObject row) => "{" + row[table.PrimaryIdAttribute]?.ToString().ToUpperInvariant() + "}";
                string inner = $"<cookie page=\"{number}\"><{table.PrimaryIdAttribute} last=\"{id(page[^1])}\" first=\"{id(page[0])}\" /></cookie>";
                result["@Microsoft.Dynamics.CRM.fetchxmlpagingcookie"] =
                    $"<cookie pagenumber=\"{number + 1}\" pagingcookie=\"{Uri.EscapeDataString(Uri.EscapeDataString(inner))}\" istracking=\"False\" />";
            }
        }
        result["value"] = new JsonArray(page.ToArray());
        return new(200, result);
    }

    // Collects an entity's or link-entity's attributes and orders, and joins its link-entities onto the rows.
    private static List<Joined> Entity(Store store, XElement element, string alias, Table table, List<Joined> rows, Dictionary<string, Table> tables,
        List<(string, Column, string)> columns, List<(string, Column, bool)> orders)
    {
        string prefix = alias.Length == 0 ? "" : alias + ".";
        if (element.Element("all-attributes") is not null) columns.AddRange(table.Attributes.Select(column => (alias, column, prefix + column.Wire)));
        foreach (var attribute in element.Elements("attribute"))
        {
            var column = Attribute(table, (string?)attribute.Attribute("name"));
            columns.Add((alias, column, (string?)attribute.Attribute("alias") ?? prefix + (alias.Length == 0 ? column.Wire : column.LogicalName)));
        }
        foreach (var order in element.Elements("order"))
            orders.Add((alias, Attribute(table, (string?)order.Attribute("attribute")), (string?)order.Attribute("descending") == "true"));
        foreach (var link in element.Elements("link-entity"))
        {
            var target = store.ByName((string?)link.Attribute("name") ?? "") ?? throw Invalid($"The link-entity table '{(string?)link.Attribute("name")}' does not exist.");
            string linkAlias = (string?)link.Attribute("alias") ?? target.LogicalName + (tables.Count);
            tables[linkAlias] = target;
            var from = Attribute(target, (string?)link.Attribute("from"));
            var to = Attribute(table, (string?)link.Attribute("to"));
            var linkFilter = link.Element("filter") is { } filter ? Predicate(filter, linkAlias, tables) : _ => true;
            // Any link-type other than outer is joined here as inner. Dataverse also accepts
            // further types, such as exists, in, any and not any, each with its own semantics
            // instead of a plain join.
            bool outer = (string?)link.Attribute("link-type") == "outer";
            rows = rows.SelectMany(row =>
            {
                var key = to.Coerce(Store.Raw(row[alias]?[to.LogicalName]));
                var matches = key is null ? [] : target.Records.Where(candidate => Store.Compare(from.Coerce(Store.Raw(candidate[from.LogicalName])), key) == 0)
                    .Select(candidate => new Joined(row) { [linkAlias] = candidate }).Where(linkFilter).ToList();
                return matches.Count > 0 ? matches : outer ? [new Joined(row) { [linkAlias] = null }] : [];
            }).ToList();
            rows = Entity(store, link, linkAlias, target, rows, tables, columns, orders);
        }
        return rows;
    }

    private static Func<Joined, bool> Predicate(XElement filter, string alias, Dictionary<string, Table> tables)
    {
        var parts = filter.Elements().Select(child => child.Name.LocalName switch
        {
            "filter" => Predicate(child, alias, tables),
            "condition" => Condition(child, alias, tables),
            _ => throw Invalid($"'{child.Name}' is not allowed in a filter."),
        }).ToList();
        return (string?)filter.Attribute("type") == "or" ? row => parts.Any(part => part(row)) : row => parts.All(part => part(row));
    }

    private static Func<Joined, bool> Condition(XElement condition, string alias, Dictionary<string, Table> tables)
    {
        string on = (string?)condition.Attribute("entityname") ?? alias;
        var table = tables.GetValueOrDefault(on) ?? throw Invalid($"The condition names an unknown entity '{on}'.");
        var column = Attribute(table, (string?)condition.Attribute("attribute"));
        string op = (string?)condition.Attribute("operator") ?? "eq";
        List<object?> values;
        try
        {
            values = condition.Attribute("value") is { } single ? [Literal(column, op, single.Value)]
                : condition.Elements("value").Select(value => Literal(column, op, value.Value)).ToList();
        }
        catch (FormatException) { throw Invalid($"A value of the condition on '{column.LogicalName}' does not fit its type {column.AttributeType}."); }
        // Only the operators listed here are served, and any other one throws a 400. Dataverse
        // also evaluates many more, such as date operators like today and last-x-days and user
        // operators like eq-userid.
        Func<object?, bool> test = op switch
        {
            "null" => value => value is null,
            "not-null" => value => value is not null,
            "in" => value => values.Any(expected => Store.Compare(value, expected) == 0),
            "not-in" => value => value is not null && values.All(expected => Store.Compare(value, expected) != 0),
            "between" or "not-between" when values.Count == 2 => value => value is not null
                && (Store.Compare(value, values[0]) >= 0 && Store.Compare(value, values[1]) <= 0) == (op == "between"),
            "like" or "not-like" or "begins-with" or "not-begin-with" or "ends-with" or "not-end-with" => Like(op, values.FirstOrDefault()?.ToString() ?? ""),
            _ when values.Count == 1 && Records.Matches(op, 0) is not null => value => value is not null && Records.Matches(op, Store.Compare(value, values[0])) == true,
            _ => throw Invalid($"The condition operator '{op}' is not served by the Dataverse stand-in (or has the wrong number of values)."),
        };
        return row => test(Value(row, on, column));
    }

    private static Func<object?, bool> Like(string op, string pattern)
    {
        string expression = op switch
        {
            "begins-with" or "not-begin-with" => Regex.Escape(pattern) + ".*",
            "ends-with" or "not-end-with" => ".*" + Regex.Escape(pattern),
            _ => Regex.Escape(pattern).Replace("%", ".*").Replace("_", "."),
        };
        var regex = new Regex("^" + expression + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        bool positive = !op.StartsWith("not-", StringComparison.Ordinal);
        return value => value is not null && regex.IsMatch(value.ToString()!) == positive;
    }

    private static object? Literal(Column column, string op, string text) => op.Contains("like") || op.Contains("begin") || op.Contains("end") ? text : column.Coerce(text);

    private static object? Value(Joined row, string alias, Column column) => column.Coerce(Store.Raw(row.GetValueOrDefault(alias)?[column.LogicalName]));

    private static JsonObject Shape(Store store, Joined row, Table table, List<(string Alias, Column Column, string Key)> columns, ApiRequest request)
    {
        var main = row[""]!;
        var result = new JsonObject { ["@odata.etag"] = $"W/\"{main["versionnumber"]}\"" };
        foreach (var (alias, column, key) in columns.Append(("", table.Attribute(table.PrimaryIdAttribute)!, table.PrimaryIdAttribute)))
        {
            var value = row.GetValueOrDefault(alias)?[column.LogicalName];
            if (value is null || result.ContainsKey(key)) continue;
            result[key] = value.DeepClone();
            Records.Annotate(store, result, key, column, value, request);
        }
        return result;
    }

    private static Column Attribute(Table table, string? name)
        => table.Attribute(name ?? "") ?? throw new ApiException(400, "0x80041103", $"'{table.LogicalName}' entity doesn't contain attribute with Name = '{name}'.");

    private static ApiException Invalid(string message) => new(400, "0x80040203", message);
}
