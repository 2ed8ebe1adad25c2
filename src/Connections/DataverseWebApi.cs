/*
 * Sends Dataverse Web API requests for an environment profile. A caller passes a request with a
 * relative path. `SendAsync` resolves that path against the profile's organization URL, gets a
 * token lease for the profile and sets the bearer and OData headers. It then runs an optional
 * callback and sends the request. `ResolveTarget` holds the path rules, so any target it returns
 * stays on the organization's host and under `ApiRoot`.
 */
using System.Net.Http.Headers;

namespace BraneNia.Connections;

public sealed class DataverseWebApi
{
    public const string ApiRoot = "/api/data/v9.2/";
    private readonly HttpClient http;
    private readonly IEnvironmentAccessTokenProvider authentication;

    public DataverseWebApi(HttpClient http, IEnvironmentAccessTokenProvider authentication)
    {
        this.http = http;
        this.authentication = authentication;
    }

    public async Task<HttpResponseMessage> SendAsync(
        EnvironmentProfile profile,
        HttpRequestMessage request,
        CancellationToken cancellationToken,
        string? expectedPrincipal = null,
        Func<Task>? readyToSend = null)
    {
        var original = request.RequestUri;
        // A path starting with '/' is let through even when the runtime parses it as an absolute
        // URI; any other absolute URI, or a missing one, is refused before a token is requested.
        if (original is null || original.IsAbsoluteUri && !original.OriginalString.StartsWith('/'))
            throw new ConnectionConfigurationException("Use a relative Dataverse Web API request path.");

        request.RequestUri = ResolveTarget(profile, original.OriginalString);
        // Clearing any caller-set Host header lets the host come from the resolved organization
        // URI.
        request.Headers.Host = null;

        var accessLease = await authentication.GetTokenLeaseAsync(profile, cancellationToken).ConfigureAwait(false);
        // When the caller names the principal an earlier request ran as, a lease for another
        // identity stops the send.
        if (expectedPrincipal is not null &&
            !string.Equals(accessLease.Principal, expectedPrincipal, StringComparison.Ordinal))
            throw new ConnectionException("The authenticated identity changed. Run the referenced request again.");

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessLease.Value);
        // Accept and OData version headers are added only when the caller has not set them.
        if (request.Headers.Accept.Count == 0)
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!request.Headers.Contains("OData-Version"))
            request.Headers.Add("OData-Version", "4.0");
        if (!request.Headers.Contains("OData-MaxVersion"))
            request.Headers.Add("OData-MaxVersion", "4.0");

        // The callback runs after all headers are set and right before the network send.
        if (readyToSend is not null)
            await readyToSend().ConfigureAwait(false);

        // The call returns once headers are read, so the caller owns the response and its streamed
        // body.
        return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
    }

    internal static Uri ResolveTarget(EnvironmentProfile profile, string path)
    {
        // The second ApiRoot check runs on the resolved path, after dot segments collapse:
        // "/api/data/v9.2/../x" passes the raw prefix check but resolves to "/api/data/x" and is
        // refused.
        if (!path.StartsWith(ApiRoot, StringComparison.Ordinal) || path.Contains('#') ||
            path.Contains('\\') || path.Any(char.IsControl) ||
            !Uri.TryCreate(profile.OrganizationUrl, path, out var target) ||
            target.GetLeftPart(UriPartial.Authority) != profile.OrganizationUrl.GetLeftPart(UriPartial.Authority) ||
            !target.AbsolutePath.StartsWith(ApiRoot, StringComparison.Ordinal))
        {
            throw new ConnectionConfigurationException(
                "Use an organization-relative path under /api/data/v9.2/.");
        }

        return target;
    }
}
