// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// POST $batch (multipart/mixed): each application/http part is one request, answered in a part of the multipart response.
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace DataverseStandIn;

public static class Batch
{
    public static async Task WriteAsync(HttpContext context, Store store, ApiRequest batch, string contentType)
    {
        string boundary = MediaTypeHeaderValue.TryParse(contentType, out var type) ? HeaderUtilities.RemoveQuotes(type.Boundary).ToString() : "";
        if (boundary.Length == 0)
        {
            await Dataverse.Write(context, Dataverse.Error(new(400, "0x80048d19", "A $batch request needs a multipart/mixed body with a boundary.")));
            return;
        }
        var answer = new StringBuilder();
        string responseBoundary = "batchresponse_" + Guid.NewGuid();
        // Each part is read as exactly one application/http request, so a nested multipart/mixed
        // change set is not unpacked or run as one transaction in this stub, unlike Dataverse,
        // which runs the requests of a change set together.
        foreach (string part in batch.Body.Split("--" + boundary).Skip(1).Where(part => !part.StartsWith("--")))
        {
            // Part headers, blank line, then the request line, its headers, blank line and body.
            string message = part[(part.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..];
            int headEnd = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lines = message[..(headEnd < 0 ? message.Length : headEnd)].Split("\r\n");
            string body = headEnd < 0 ? "" : message[(headEnd + 4)..].TrimEnd('\r', '\n');
            var requestLine = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
            var url = new Uri(new Uri($"https://{batch.Host}{Dataverse.Root}/"), requestLine[1]);
            string path = Uri.UnescapeDataString(url.AbsolutePath);
            var response = path.StartsWith(Dataverse.Root, StringComparison.OrdinalIgnoreCase)
                ? Dataverse.Dispatch(store, batch with
                {
                    Method = requestLine[0], Path = path[Dataverse.Root.Length..].Trim('/'),
                    Query = QueryHelpers.ParseQuery(url.Query).ToDictionary(pair => pair.Key, pair => pair.Value.ToString()),
                    Prefer = headers.GetValueOrDefault("Prefer", ""), IfMatch = headers.GetValueOrDefault("If-Match", ""),
                    IfNoneMatch = headers.GetValueOrDefault("If-None-Match", ""), Body = body,
                })
                : new ApiResponse(404, null);
            answer.Append($"--{responseBoundary}\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\n");
            answer.Append($"HTTP/1.1 {response.Status} {ReasonPhrases.GetReasonPhrase(response.Status)}\r\nOData-Version: 4.0\r\n");
            foreach (var (name, value) in response.Headers ?? []) answer.Append($"{name}: {value}\r\n");
            if (response.Body is not null) answer.Append($"Content-Type: application/json; odata.metadata=minimal\r\n\r\n{Dataverse.Text(response.Body)}\r\n");
            else answer.Append("\r\n");
        }
        answer.Append($"--{responseBoundary}--\r\n");
        context.Response.StatusCode = 200;
        context.Response.Headers["OData-Version"] = "4.0";
        context.Response.ContentType = $"multipart/mixed; boundary={responseBoundary}";
        await context.Response.WriteAsync(answer.ToString());
    }
}
