// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// Navigation properties and relationships, derived from the tables' lookups and many-to-many links.
using System.Text.Json.Nodes;

namespace DataverseStandIn;

// Single: a lookup of Owner pointing at Target. Else a collection: rows of Target whose Lookup points at the row, or linked through Link.
public sealed record Nav(string Name, Table Owner, Table Target, bool Single, Column? Lookup, ManyToMany? Link, bool IsEntity1)
{
    public string Relationship => Link?.SchemaName ?? Lookup!.Relationship ?? $"{(Single ? Owner : Target).LogicalName}_{Lookup.LogicalName}";

    public IEnumerable<JsonObject> Related(JsonObject row)
    {
        var id = Owner.Attribute(Owner.PrimaryIdAttribute)!.Coerce(Store.Raw(row[Owner.PrimaryIdAttribute]));
        if (Single) return Target.Find(Store.Raw(row[Lookup!.LogicalName])) is { } one ? [one] : [];
        if (Lookup is not null)
            return Target.Records.Where(other => Store.Compare(Lookup.Coerce(Store.Raw(other[Lookup.LogicalName])), id) == 0);
        return Link!.Pairs.Where(pair => pair[IsEntity1 ? 0 : 1] == (Guid)id!).Select(pair => Target.Find(pair[IsEntity1 ? 1 : 0])).OfType<JsonObject>();
    }
}

public static class Navigation
{
    public static IEnumerable<Nav> Of(Store store, Table table)
    {
        foreach (var column in table.Attributes.Where(column => column.IsLookup))
        {
            var targets = (column.Targets ?? []).Select(store.ByName).OfType<Table>().ToList();
            foreach (var target in targets)
                yield return new(targets.Count > 1 ? $"{column.LogicalName}_{target.LogicalName}" : column.LogicalName, table, target, true, column, null, true);
        }
        foreach (var other in store.Tables)
            foreach (var column in other.Attributes.Where(column => column.IsLookup && column.Targets?.Contains(table.LogicalName) == true))
                yield return new(column.Relationship ?? $"{other.LogicalName}_{column.LogicalName}", table, other, false, column, null, true);
        foreach (var link in table.ManyToMany)
            if (store.ByName(link.Entity2LogicalName) is { } target) yield return new(link.SchemaName, table, target, false, null, link, true);
        foreach (var other in store.Tables)
            foreach (var link in other.ManyToMany.Where(link => link.Entity2LogicalName == table.LogicalName))
                yield return new(link.SchemaName, table, other, false, null, link, false);
    }

    public static Nav? Find(Store store, Table table, string name) => Of(store, table).FirstOrDefault(nav => nav.Name == name);
}
