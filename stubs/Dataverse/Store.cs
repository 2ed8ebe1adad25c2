// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// The organization settings and tables, read from data/*.json at start; records live in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DataverseStandIn;

public sealed class Store
{
    public Guid TenantId { get; private init; }
    public Guid BusinessUnitId { get; private init; }
    public string DefaultUserName { get; private init; } = "";

    public static Store Load(string folder)
    {
        var organization = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "organization.json")))!;
        return new Store
        {
            TenantId = Guid.Parse(organization["TenantId"]!.ToString()),
            BusinessUnitId = Guid.Parse(organization["BusinessUnitId"]!.ToString()),
            DefaultUserName = organization["DefaultUser"] + "@" + organization["UserDomain"],
        };
    }

    // A stable GUID for a name (MD5 of its UTF-8 bytes): app and user object ids, organization ids.
    public static Guid Derive(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));

    // The tenant a sign-in path names: a GUID as given; common, organizations or a domain name give the stand-in's own tenant.
    public Guid Tenant(string pathTenant) => Guid.TryParse(pathTenant, out var tenant) ? tenant : TenantId;
}
