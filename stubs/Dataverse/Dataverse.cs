// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// /api/data/v9.2/...: bearer check (401 with the tenant challenge), WhoAmI, then records and metadata.
using System.Text.Json.Nodes;

namespace DataverseStandIn;

public static class Dataverse
{
    public const string Root = "/api/data/v9.2";

    public static void Map(WebApplication app, Store store)
    {
        app.Map(Root + "/{**path}", (Delegate)((HttpContext context) => HandleAsync(context, store)));
        app.MapFallback((Delegate)((HttpContext context) => ErrorResult(404, "0x80060888", $"Resource not found for the segment '{context.Request.Path}'.")));
    }

    private static async Task<IResult> HandleAsync(HttpContext context, Store store)
    {
        var request = context.Request;
        string host = request.Host.Host.ToLowerInvariant();
        var caller = Caller(request, host);
        if (caller is null)
        {
            context.Response.Headers.WWWAuthenticate =
                $"Bearer authorization_uri=https://{Entra.Hosts[0]}/{store.TenantId}/oauth2/authorize, resource_id=https://{host}/";
            return Results.StatusCode(401);
        }
        context.Response.Headers["OData-Version"] = "4.0";
        string path = request.Path.Value![Root.Length..].Trim('/');
        if (path is "WhoAmI" or "WhoAmI()" && HttpMethods.IsGet(request.Method))
            return Json(new JsonObject
            {
                ["@odata.context"] = $"https://{host}{Root}/$metadata#Microsoft.Dynamics.CRM.WhoAmIResponse",
                ["BusinessUnitId"] = store.BusinessUnitId.ToString(),
                ["UserId"] = caller["oid"]!.ToString(),
                ["OrganizationId"] = Store.Derive("organization:" + host).ToString(),
            });
        await Task.CompletedTask;
        return ErrorResult(404, "0x80060888", $"Resource not found for the segment '{path.Split('/', '(')[0]}'.");
    }

    // The claims of a bearer token that is meant for this host and not expired; null otherwise.
    private static JsonObject? Caller(HttpRequest request, string host)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var claims = Jwt.Decode(header[7..].Trim());
        if (claims?["oid"] is null || claims["exp"]?.GetValue<long>() is not long exp || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        string audience = claims["aud"]?.ToString().TrimEnd('/').ToLowerInvariant() ?? "";
        return audience == "https://" + host ? claims : null;
    }

    public static IResult Json(JsonNode body, int status = 200)
        => Results.Text(body.ToJsonString(), "application/json; odata.metadata=minimal", statusCode: status);

    public static IResult ErrorResult(int status, string code, string message)
        => Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);
}
