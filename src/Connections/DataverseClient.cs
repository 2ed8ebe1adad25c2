using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BraneNia.Connections;

/// <summary>Reads the caller's Dataverse identity through the Web API.</summary>
public sealed class DataverseClient(HttpClient http, IEnvironmentAccessTokenProvider authentication) : IDataverseConnection
{
    public async Task<WhoAmIResult> WhoAmIAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(DataverseWebApi.ApiRoot + "WhoAmI", UriKind.Relative));
        try
        {
            using var response = await new DataverseWebApi(http, authentication)
                .SendAsync(profile, request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new SignInRequiredException();
            if (!response.IsSuccessStatusCode)
                throw new ConnectionException($"Dataverse answered WhoAmI with HTTP {(int)response.StatusCode}.");
            return await response.Content.ReadFromJsonAsync(DataverseJson.Default.WhoAmIResult, cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException)
        {
            throw new ConnectionException("Could not read the Dataverse identity. Check the organization URL and connectivity.");
        }
    }
}
