// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// $metadata (CSDL) and EntityDefinitions (tables, attributes, option sets, keys, relationships), both made from the table data.
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DataverseStandIn;

public static class Metadata
{
    private static readonly XNamespace Edm = "http://docs.oasis-open.org/odata/ns/edm", Edmx = "http://docs.oasis-open.org/odata/ns/edmx";
    private static readonly HashSet<string> Navigations = ["Attributes", "Keys", "ManyToOneRelationships", "OneToManyRelationships", "ManyToManyRelationships", "OptionSet", "GlobalOptionSet"];

    public static string Csdl(Store store)
    {
        // Apart from the tables and stored operations, the schema declares only the WhoAmIResponse
        // complex type. The Dataverse CSDL also declares many other complex types, enum types and
        // system operations.
        var schema = new XElement(Edm + "Schema", new XAttribute("Namespace", "Microsoft.Dynamics.CRM"), new XAttribute("Alias", "mscrm"),
            new XElement(Edm + "ComplexType", new XAttribute("Name", "WhoAmIResponse"),
                new[] { "BusinessUnitId", "UserId", "OrganizationId" }.Select(name => Property(name, "Edm.Guid", false))));
        var container = new XElement(Edm + "EntityContainer", new XAttribute("Name", "System"));
        foreach (var table in store.Tables)
        {
            var navs = Navigation.Of(store, table).ToList();
            schema.Add(new XElement(Edm + "EntityType", new XAttribute("Name", table.LogicalName),
                new XElement(Edm + "Key", new XElement(Edm + "PropertyRef", new XAttribute("Name", table.PrimaryIdAttribute))),
                table.Attributes.Select(column => Property(column.Wire, column.Edm, column.LogicalName != table.PrimaryIdAttribute)),
                navs.Select(nav => new XElement(Edm + "NavigationProperty", new XAttribute("Name", nav.Name),
                    new XAttribute("Type", nav.Single ? "mscrm." + nav.Target.LogicalName : $"Collection(mscrm.{nav.Target.LogicalName})"),
                    new XAttribute("Partner", nav.Single ? nav.Relationship : nav.Link is null ? nav.Lookup!.LogicalName : nav.Name),
                    nav.Single ? new XElement(Edm + "ReferentialConstraint", new XAttribute("Property", nav.Lookup!.Wire), new XAttribute("ReferencedProperty", nav.Target.PrimaryIdAttribute)) : null))));
            container.Add(new XElement(Edm + "EntitySet", new XAttribute("Name", table.EntitySetName), new XAttribute("EntityType", "Microsoft.Dynamics.CRM." + table.LogicalName),
                navs.Select(nav => new XElement(Edm + "NavigationPropertyBinding", new XAttribute("Path", nav.Name), new XAttribute("Target", nav.Target.EntitySetName)))));
        }
        foreach (var operation in store.Operations.OfType<JsonObject>())
        {
            string name = operation["Name"]!.ToString(), kind = operation["Kind"]!.ToString();
            var bound = operation["BoundTo"]?.ToString();
            schema.Add(new XElement(Edm + kind, new XAttribute("Name", name), bound is null ? null : new XAttribute("IsBound", "true"),
                bound is null ? null : new XElement(Edm + "Parameter", new XAttribute("Name", "entity"), new XAttribute("Type", "mscrm." + bound), new XAttribute("Nullable", "false")),
                (operation["Parameters"]?.AsArray() ?? []).OfType<JsonObject>().Select(parameter => new XElement(Edm + "Parameter",
                    new XAttribute("Name", parameter["Name"]!.ToString()), new XAttribute("Type", parameter["Type"]!.ToString()),
                    parameter["Optional"]?.GetValue<bool>() == true ? new XElement(Edm + "Annotation", new XAttribute("Term", "Org.OData.Core.V1.OptionalParameter")) : null)),
                operation["ReturnType"] is { } returns ? new XElement(Edm + "ReturnType", new XAttribute("Type", returns.ToString()), new XAttribute("Nullable", "false")) : null));
            if (bound is null)
                container.Add(new XElement(Edm + (kind + "Import"), new XAttribute("Name", name), new XAttribute(kind, "Microsoft.Dynamics.CRM." + name)));
        }
        schema.Add(container);
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
            + new XElement(Edmx + "Edmx", new XAttribute("Version", "4.0"), new XAttribute(XNamespace.Xmlns + "edmx", Edmx), new XElement(Edmx + "DataServices", schema));
    }

    private static XElement Property(string name, string type, bool nullable)
        => new(Edm + "Property", new XAttribute("Name", name), new XAttribute("Type", type), nullable ? null : new XAttribute("Nullable", "false"));

    // EntityDefinitions[(key)][/Nav[(key)]][/Microsoft.Dynamics.CRM.Cast]... with $select and $expand at each level.
    public static ApiResponse Definitions(Store store, ApiRequest request)
    {
        JsonNode current = new JsonArray(store.Tables.Select(table => Definition(store, table)).ToArray());
        string context = $"https://{request.Host}{Dataverse.Root}/$metadata#EntityDefinitions";
        foreach (var segment in request.Path.Split('/'))
        {
            var (name, key) = Records.Segment(segment);
            if (name.StartsWith("Microsoft.Dynamics.CRM.", StringComparison.Ordinal))
            {
                if (current["@odata.type"]?.ToString() != "#" + name) throw new ApiException(400, "0x80060888", $"The type '{name}' does not fit the resource.");
                continue;
            }
            if (name != "EntityDefinitions") current = (current is JsonObject parent && Navigations.Contains(name) ? parent[name] : null) ?? throw Records.NotFound($"Resource not found for the segment '{segment}'.");
            if (key is null) continue;
            var (field, value) = key.Contains('=') ? (key[..key.IndexOf('=')], key[(key.IndexOf('=') + 1)..].Trim('\'')) : ("MetadataId", key);
            current = current.AsArray().FirstOrDefault(item => string.Equals(item?[field]?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                ?? throw Records.NotFound($"Could not find the metadata item with {field} = {value}.");
        }
        var body = current is JsonArray list
            ? new JsonObject { ["value"] = new JsonArray(list.Select(item => Shape((JsonObject)item!, request.Query)).ToArray()) }
            : Shape((JsonObject)current, request.Query);
        body.Insert(0, "@odata.context", context);
        return new(200, body);
    }

    // $select keeps the named plain properties (MetadataId and @odata.type always); navigations come only when $expand names them.
    private static JsonObject Shape(JsonObject full, Dictionary<string, string> query)
    {
        var select = query.TryGetValue("$select", out var names) ? names.Split(',').Select(name => name.Trim()).ToHashSet() : null;
        var result = new JsonObject();
        foreach (var (name, value) in full)
            if (!Navigations.Contains(name) && (select is null || select.Contains(name) || name is "MetadataId" or "@odata.type"))
                result[name] = value?.DeepClone();
        foreach (var item in Records.SplitTop(query.GetValueOrDefault("$expand") ?? "", ','))
        {
            var (name, options) = Records.Segment(item.Trim());
            var nested = (options is null ? [] : Records.SplitTop(options, ';')).Select(option => option.Split('=', 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1]);
            if (!Navigations.Contains(name) || !full.ContainsKey(name)) throw new ApiException(400, "0x80060888", $"Could not find a property named '{name}'.");
            result[name] = full[name] switch
            {
                JsonArray array => new JsonArray(array.Select(element => Shape((JsonObject)element!, nested)).ToArray()),
                JsonObject single => Shape(single, nested),
                _ => null,
            };
        }
        return result;
    }

    private static JsonObject Definition(Store store, Table table)
    {
        var navs = Navigation.Of(store, table).ToList();
        return new JsonObject
        {
            ["MetadataId"] = Store.Derive("entity:" + table.LogicalName).ToString(),
            ["LogicalName"] = table.LogicalName, ["SchemaName"] = table.Schema, ["EntitySetName"] = table.EntitySetName,
            ["PrimaryIdAttribute"] = table.PrimaryIdAttribute, ["PrimaryNameAttribute"] = table.PrimaryNameAttribute, ["IsCustomEntity"] = table.IsCustomEntity, ["TableType"] = "Standard",
            ["DisplayName"] = Label(table.DisplayName), ["Description"] = Label(table.Description),
            ["Attributes"] = new JsonArray(table.Attributes.Select(column => Attribute(table, column)).ToArray()),
            ["Keys"] = new JsonArray(table.Keys.Select(key => new JsonObject
            {
                ["LogicalName"] = key.LogicalName,
                ["SchemaName"] = key.SchemaName ?? Column.Pascal(key.LogicalName), ["EntityLogicalName"] = table.LogicalName,
                ["KeyAttributes"] = new JsonArray(key.KeyAttributes.Select(name => (JsonNode)name!).ToArray()), ["EntityKeyIndexStatus"] = "Active", ["DisplayName"] = Label(key.DisplayName),
            }).ToArray()),
            ["ManyToOneRelationships"] = Relationships(navs.Where(nav => nav.Single)),
            ["OneToManyRelationships"] = Relationships(navs.Where(nav => !nav.Single && nav.Link is null)),
            ["ManyToManyRelationships"] = new JsonArray(navs.Where(nav => nav.Link is not null).Select(nav =>
            {
                var (one, two) = nav.IsEntity1 ? (nav.Owner, nav.Target) : (nav.Target, nav.Owner);
                return new JsonObject
                {
                    ["SchemaName"] = nav.Relationship,
                    ["Entity1LogicalName"] = one.LogicalName, ["Entity2LogicalName"] = two.LogicalName, ["IntersectEntityName"] = nav.Link!.IntersectEntityName,
                    ["Entity1IntersectAttribute"] = one.PrimaryIdAttribute, ["Entity2IntersectAttribute"] = two.PrimaryIdAttribute,
                };
            }).ToArray()),
        };
    }

    private static JsonArray Relationships(IEnumerable<Nav> navs) => new(navs.Select(nav =>
    {
        var (referenced, referencing) = nav.Single ? (nav.Target, nav.Owner) : (nav.Owner, nav.Target);
        return new JsonObject
        {
            ["SchemaName"] = nav.Relationship,
            ["ReferencedEntity"] = referenced.LogicalName, ["ReferencedAttribute"] = referenced.PrimaryIdAttribute,
            ["ReferencingEntity"] = referencing.LogicalName, ["ReferencingAttribute"] = nav.Lookup!.LogicalName,
        };
    }).ToArray());

    private static JsonObject Attribute(Table table, Column column)
    {
        string kind = column.IsLookup ? "Lookup" : column.AttributeType == "Uniqueidentifier" ? "UniqueIdentifier" : column.AttributeType;
        var attribute = new JsonObject
        {
            ["@odata.type"] = $"#Microsoft.Dynamics.CRM.{kind}AttributeMetadata",
            ["MetadataId"] = Store.Derive($"attribute:{table.LogicalName}.{column.LogicalName}").ToString(),
            ["LogicalName"] = column.LogicalName, ["SchemaName"] = column.Schema, ["EntityLogicalName"] = table.LogicalName,
            ["AttributeType"] = column.AttributeType, ["AttributeTypeName"] = new JsonObject { ["Value"] = column.AttributeType + "Type" },
            ["DisplayName"] = Label(column.DisplayName ?? column.Schema), ["Description"] = Label(column.Description),
            ["IsPrimaryId"] = column.LogicalName == table.PrimaryIdAttribute, ["IsPrimaryName"] = column.LogicalName == table.PrimaryNameAttribute,
            ["IsCustomAttribute"] = column.IsCustomAttribute, ["IsValidForCreate"] = column.IsValidForCreate, ["IsValidForUpdate"] = column.IsValidForUpdate, ["IsValidForRead"] = true,
            ["RequiredLevel"] = new JsonObject { ["Value"] = column.RequiredLevel, ["CanBeChanged"] = true, ["ManagedPropertyLogicalName"] = "canmodifyrequirementlevelsettings" },
            ["ModifiedOn"] = "2026-01-01T00:00:00Z",
        };
        if (column.MaxLength is int length) attribute["MaxLength"] = length;
        if (column.Targets is { } targets) attribute["Targets"] = new JsonArray(targets.Select(name => (JsonNode)name!).ToArray());
        if (column.Options is { } options)
        {
            var set = new JsonObject
            {
                ["Name"] = column.GlobalOptionSet ?? $"{table.LogicalName}_{column.LogicalName}", ["IsGlobal"] = column.GlobalOptionSet is not null, ["OptionSetType"] = column.AttributeType,
                ["Options"] = new JsonArray(options.Select(option => new JsonObject { ["Value"] = int.Parse(option.Key), ["Label"] = Label(option.Value) }).ToArray()),
            };
            attribute["OptionSet"] = set;
            attribute["GlobalOptionSet"] = column.GlobalOptionSet is null ? null : set.DeepClone();
        }
        return attribute;
    }

    private static JsonObject Label(string? text)
    {
        // Each label gets at most one localized label, with a fixed language code and IsManaged
        // set to true. Dataverse returns a label for each provisioned language and reports the
        // component's actual managed state.
        JsonObject? Localized() => text is null ? null : new JsonObject { ["Label"] = text, ["LanguageCode"] = 1033, ["IsManaged"] = true };
        return new JsonObject { ["LocalizedLabels"] = text is null ? new JsonArray() : new JsonArray(Localized()), ["UserLocalizedLabel"] = Localized() };
    }
}
