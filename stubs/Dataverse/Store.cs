// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// The organization settings and tables, read from data/*.json and data/tables/*.json at start; records live in memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DataverseStandIn;

public sealed class Store
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, IncludeFields = true };
    private long _version = 1000;

    public Guid TenantId { get; private init; }
    public Guid BusinessUnitId { get; private init; }
    public string DefaultUserName { get; private init; } = "";
    public List<Table> Tables { get; private init; } = [];
    public JsonArray Operations { get; private init; } = [];
    public object Gate { get; } = new();

    public static Store Load(string folder)
    {
        var organization = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "organization.json")))!;
        var store = new Store
        {
            TenantId = Guid.Parse(organization["TenantId"]!.ToString()),
            BusinessUnitId = Guid.Parse(organization["BusinessUnitId"]!.ToString()),
            DefaultUserName = organization["DefaultUser"] + "@" + organization["UserDomain"],
            Tables = Directory.GetFiles(Path.Combine(folder, "tables"), "*.json").Order()
                .Select(file => JsonSerializer.Deserialize<Table>(File.ReadAllText(file), Options)!).ToList(),
            Operations = organization["Operations"]?.AsArray() ?? [],
        };
        foreach (var row in store.Tables.SelectMany(table => table.Records)) store.Stamp(row);
        return store;
    }

    // A stable GUID for a name (MD5 of its UTF-8 bytes): app and user object ids, organization ids.
    public static Guid Derive(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));

    // The tenant a sign-in path names: a GUID as given; common, organizations or a domain name give the stand-in's own tenant.
    public Guid Tenant(string pathTenant) => Guid.TryParse(pathTenant, out var tenant) ? tenant : TenantId;

    public Table? BySet(string set) => Tables.Find(table => table.EntitySetName == set);
    public Table? ByName(string name) => Tables.Find(table => table.LogicalName == name);

    public void Stamp(JsonObject row) => row["versionnumber"] = Interlocked.Increment(ref _version);

    // The primary name of the row a lookup points at, and that row's table.
    public (Table Table, JsonObject Row)? Find(Column lookup, object? id)
    {
        foreach (var table in (lookup.Targets ?? []).Select(ByName).OfType<Table>())
            if (table.Find(id) is { } row) return (table, row);
        return null;
    }

    // The formatted text Dataverse adds for a column's value (choices, yes/no, lookups, numbers, dates), or null.
    public string? Formatted(Column column, JsonNode? node)
    {
        var value = column.Coerce(Raw(node));
        // Formatting here uses en-US whatever the caller, so money gets that culture's dollar sign
        // and dates keep their stored offset. Dataverse formats by the user's settings and time
        // zone and by the record's currency.
        var culture = CultureInfo.GetCultureInfo("en-US");
        return value switch
        {
            null => null,
            _ when column.IsLookup => Find(column, value) is { } found ? found.Row[found.Table.PrimaryNameAttribute]?.ToString() : null,
            _ when column.Options is { } options => options.GetValueOrDefault(value is bool b ? (b ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture)!),
            bool b => b ? "Yes" : "No",
            decimal d when column.AttributeType == "Money" => d.ToString("C2", culture),
            decimal d => d.ToString(column.AttributeType is "Integer" or "BigInt" ? "N0" : "N2", culture),
            DateTimeOffset t => t.ToString("M/d/yyyy h:mm tt", culture),
            _ => null,
        };
    }

    public static object? Raw(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.Number => node.GetValue<decimal>(),
        JsonValueKind.String => node.GetValue<string>(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    // Compares two values of one column after Coerce; null when they do not compare (one of them null).
    public static int? Compare(object? left, object? right) => (left, right) switch
    {
        (null, null) => 0,
        (null, _) or (_, null) => null,
        (string a, string b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase),
        _ when left.GetType() == right.GetType() => ((IComparable)left).CompareTo(right),
        _ => string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase),
    };
}

public sealed class Table
{
    public string LogicalName = "";
    public string EntitySetName = "";
    public string? SchemaName;
    public string? DisplayName;
    public string? Description;
    public string PrimaryIdAttribute = "";
    public string PrimaryNameAttribute = "";
    public bool IsCustomEntity;
    public List<Column> Attributes = [];
    public List<Key> Keys = [];
    public List<ManyToMany> ManyToMany = [];
    public List<JsonObject> Records = [];

    public string Schema => SchemaName ?? Column.Pascal(LogicalName);
    public Column? Attribute(string logicalName) => Attributes.Find(column => column.LogicalName == logicalName);
    public Column? ByWire(string wireName) => Attributes.Find(column => column.Wire == wireName);
    public JsonObject? Find(object? id) => id is Guid guid || Guid.TryParse(id?.ToString(), out guid)
        ? Records.Find(row => Guid.TryParse(row[PrimaryIdAttribute]?.ToString(), out var rowId) && rowId == guid) : null;
}

public sealed class Column
{
    public string LogicalName = "";
    public string? SchemaName;
    public string AttributeType = "String";
    public string? DisplayName;
    public string? Description;
    public string RequiredLevel = "None";
    public bool IsValidForCreate = true;
    public bool IsValidForUpdate = true;
    public bool IsCustomAttribute;
    public int? MaxLength;
    public Dictionary<string, string>? Options;
    public string? GlobalOptionSet;
    public string[]? Targets;
    public string? Relationship;

    public bool IsLookup => AttributeType is "Lookup" or "Customer" or "Owner";
    public string Wire => IsLookup ? $"_{LogicalName}_value" : LogicalName;
    public string Schema => SchemaName ?? Pascal(LogicalName);
    public static string Pascal(string name) => char.ToUpperInvariant(name[0]) + name[1..];

    public string Edm => AttributeType switch
    {
        "Uniqueidentifier" or "Lookup" or "Customer" or "Owner" => "Edm.Guid",
        "Integer" or "Picklist" or "State" or "Status" => "Edm.Int32",
        "BigInt" => "Edm.Int64",
        "Decimal" or "Money" => "Edm.Decimal",
        "Double" => "Edm.Double",
        "Boolean" => "Edm.Boolean",
        "DateTime" => "Edm.DateTimeOffset",
        _ => "Edm.String",
    };

    // A value (JSON, OData or FetchXML literal) as this column's type: decimal, bool, DateTimeOffset, Guid or string.
    public object? Coerce(object? value)
    {
        if (value is null) return null;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture)!;
        return Edm switch
        {
            "Edm.Guid" => value as Guid? ?? Guid.Parse(text.Trim('{', '}')),
            "Edm.Int32" or "Edm.Int64" or "Edm.Decimal" or "Edm.Double" => value as decimal? ?? decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
            "Edm.Boolean" => value as bool? ?? (text is "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)),
            "Edm.DateTimeOffset" => value as DateTimeOffset? ?? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
            _ => text,
        };
    }
}

public sealed class Key
{
    public string LogicalName = "";
    public string? SchemaName;
    public string? DisplayName;
    public string[] KeyAttributes = [];
}

public sealed class ManyToMany
{
    public string SchemaName = "";
    public string Entity2LogicalName = "";
    public string IntersectEntityName = "";
    // Pairs of (this table's id, the other table's id).
    public List<Guid[]> Pairs = [];
}
