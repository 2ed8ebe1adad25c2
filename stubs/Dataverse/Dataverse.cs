// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// /api/data/v9.2/...: bearer check (401 with the tenant challenge), then WhoAmI, $metadata, EntityDefinitions, $batch and records.
using System.Text.Json.Nodes;

namespace DataverseStandIn;

public static class Dataverse
{
    public const string Root = "/api/data/v9.2";

    public static void Map(WebApplication app, Store store)
    {
        app.Map(Root + "/{**path}", (Delegate)((HttpContext context) => HandleAsync(context, store)));
        app.MapFallback((Delegate)((HttpContext context) => Write(context, Error(Records.NotFound($"Resource not found for the segment '{context.Request.Path}'.")))));
    }

    private static async Task HandleAsync(HttpContext context, Store store)
    {
        var http = context.Request;
        string host = http.Host.Host.ToLowerInvariant();
        var caller = Caller(http, host);
        if (caller is null)
        {
            context.Response.Headers.WWWAuthenticate =
                $"Bearer authorization_uri=https://{Entra.Hosts[0]}/{store.TenantId}/oauth2/authorize, resource_id=https://{host}/";
            context.Response.StatusCode = 401;
            return;
        }
        string body = await new StreamReader(http.Body).ReadToEndAsync();
        var request = new ApiRequest(http.Method, http.Path.Value![Root.Length..].Trim('/'),
            http.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString()),
            http.Headers["Prefer"].ToString(), http.Headers.IfMatch.ToString(), http.Headers.IfNoneMatch.ToString(), body, host, caller);
        if (request.Path == "$batch" && HttpMethods.IsPost(http.Method))
        {
            await Batch.WriteAsync(context, store, request, http.ContentType ?? "");
            return;
        }
        await Write(context, Dispatch(store, request));
    }

    public static ApiResponse Dispatch(Store store, ApiRequest request)
    {
        // Every request, batch parts included, is served one at a time under the store's lock in
        // this stub, unlike Dataverse, which serves requests concurrently.
        lock (store.Gate)
        {
            try
            {
                if (request.Path is "WhoAmI" or "WhoAmI()" && request.Method == "GET")
                    return new(200, new JsonObject
                    {
                        ["@odata.context"] = $"https://{request.Host}{Root}/$metadata#Microsoft.Dynamics.CRM.WhoAmIResponse",
                        ["BusinessUnitId"] = store.BusinessUnitId.ToString(),
                        ["UserId"] = request.Caller["oid"]!.ToString(),
                        ["OrganizationId"] = Store.Derive("organization:" + request.Host).ToString(),
                    });
                if (request.Path == "$metadata" && request.Method == "GET") return new(200, JsonValue.Create(Metadata.Csdl(store)));
                if (request.Path.StartsWith("EntityDefinitions", StringComparison.Ordinal) && request.Method == "GET") return Metadata.Definitions(store, request);
                return Records.Handle(store, request);
            }
            catch (ApiException e) { return Error(e); }
            catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException)
            {
                return Error(new ApiException(400, "0x80048d19", e.Message));
            }
        }
    }

    public static ApiResponse Error(ApiException e) => new(e.Status, new JsonObject { ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } });

    private static readonly System.Text.Json.JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Text(JsonNode body) => body.ToJsonString(Relaxed);

    public static Task Write(HttpContext context, ApiResponse response)
    {
        context.Response.StatusCode = response.Status;
        context.Response.Headers["OData-Version"] = "4.0";
        foreach (var (name, value) in response.Headers ?? []) context.Response.Headers[name] = value;
        if (response.Body is null) return Task.CompletedTask;
        context.Response.ContentType = response.Body is JsonValue ? "application/xml" : "application/json; odata.metadata=minimal";
        return context.Response.WriteAsync(response.Body is JsonValue text ? text.GetValue<string>() : Text(response.Body));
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
}
