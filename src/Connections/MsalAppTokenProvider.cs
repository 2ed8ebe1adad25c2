/*
 * Acquires Entra app-only access tokens through MSAL for an environment profile, using a client
 * secret, a client certificate or a federated token file. Each lease request loads any
 * certificate, resolves the tenant, builds a fresh confidential client whose HTTP goes through the
 * injected HttpClient, and requests the organization's .default scope. The certificate is disposed
 * afterwards. Loading and reading failures become ConnectionConfigurationException, and token
 * failures become ConnectionException. Caller cancellation surfaces as OperationCanceledException.
 */
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Identity.Client;

namespace BraneNia.Connections;

public sealed class MsalAppTokenProvider : IEnvironmentAccessTokenProvider
{
    private HttpClient _http;
    private Guid _clientId;
    /// <summary>
    /// When null, the tenant is discovered from the organization URL on every lease request.
    /// </summary>
    private Guid? _tenantId;
    private AppCredentialKind _kind;
    /// <summary>
    /// Holds the secret for ClientSecret, a PKCS#12 file or Cert: path for Certificate, and the
    /// token file path for Federated.
    /// </summary>
    private string _credential;
    private string? _certificatePassword;

    public MsalAppTokenProvider(HttpClient http, Guid clientId, Guid? tenantId, AppCredentialKind kind, string credential, string? certificatePassword = null)
    {
        _http = http;
        _clientId = clientId;
        _tenantId = tenantId;
        _kind = kind;
        _credential = credential;
        _certificatePassword = certificatePassword;
    }

    public async Task<string> GetAccessTokenAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
        => (await GetTokenLeaseAsync(profile, cancellationToken).ConfigureAwait(false)).Value;

    public async Task<AccessTokenLease> GetTokenLeaseAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The certificate is loaded before any network call, so a bad certificate fails early. The
        // finally below disposes it whether or not the token request succeeds.
        X509Certificate2? certificate = _kind == AppCredentialKind.Certificate ? LoadCertificate() : null;
        try
        {
            Guid tenant = _tenantId ?? await TenantDiscoveringAuthentication.DiscoverAsync(_http, profile.OrganizationUrl, cancellationToken).ConfigureAwait(false);
            ConfidentialClientApplicationBuilder builder = ConfidentialClientApplicationBuilder.Create(_clientId.ToString("D"))
                .WithAuthority(AzureCloudInstance.AzurePublic, tenant.ToString("D"), true)
                .WithHttpClientFactory(new MsalHttpClientFactory(_http));
            // The token file is read once per lease, before the client is built, and the assertion
            // delegate hands MSAL that same text.
            string? assertion = _kind == AppCredentialKind.Federated ? await ReadFederatedAssertionAsync(cancellationToken).ConfigureAwait(false) : null;
            IConfidentialClientApplication app = _kind switch
            {
                AppCredentialKind.Federated => builder.WithClientAssertion((AssertionRequestOptions _) => Task.FromResult(assertion!)).Build(),
                AppCredentialKind.Certificate => builder.WithCertificate(certificate!).Build(),
                AppCredentialKind.ClientSecret => builder.WithClientSecret(_credential).Build(),
                _ => throw new ArgumentOutOfRangeException("kind"),
            };
            try
            {
                string scope = profile.OrganizationUrl.GetLeftPart(UriPartial.Authority) + "/.default";
                AuthenticationResult result = await app.AcquireTokenForClient([scope]).ExecuteAsync(cancellationToken).ConfigureAwait(false);
                return new AccessTokenLease(result.AccessToken, result.ExpiresOn) { Principal = $"app:{tenant:D}:{_clientId:D}" };
            }
            catch (Exception ex) when (ex is MsalException or HttpRequestException or System.Security.Cryptography.CryptographicException
                                        || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // If the caller cancelled while MSAL or HTTP reported some other error,
                // cancellation wins over the generic failure message.
                cancellationToken.ThrowIfCancellationRequested();
                throw new ConnectionException("Entra app-only token acquisition failed. Check the tenant, app registration, credential, and connectivity.");
            }
        }
        finally
        {
            certificate?.Dispose();
        }
    }
    private async Task<string> ReadFederatedAssertionAsync(CancellationToken cancellationToken)
    {
        string assertion;
        try
        {
            assertion = (await File.ReadAllTextAsync(_credential, cancellationToken).ConfigureAwait(false)).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new ConnectionConfigurationException("Could not read the federated token file. Check the configured path and its permissions.");
        }
        if (assertion.Length == 0)
            throw new ConnectionConfigurationException("The configured federated token file is empty. Supply a fresh OIDC token.");
        return assertion;
    }


    private X509Certificate2 LoadCertificate()
    {
        bool windowsStore = _credential.StartsWith("Cert:", StringComparison.OrdinalIgnoreCase);
        try
        {
            X509Certificate2 certificate = windowsStore ? LoadFromWindowsStore() : LoadPkcs12();
            try
            {
                // Only the presence of an RSA private key is checked. The key object is disposed
                // at once, while the certificate is kept.
                using var key = certificate.GetRSAPrivateKey();
                if (key is null) throw new ConnectionConfigurationException("The client certificate must include an RSA private key.");
                return certificate;
            }
            catch
            {
                certificate.Dispose();
                throw;
            }
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            throw new ConnectionConfigurationException(windowsStore
                ? "Could not access the Windows certificate or its private key. Check the store and the account's private-key permissions."
                : "Could not load the client certificate. Check the PKCS#12 file and password.");
        }
    }

    private X509Certificate2 LoadPkcs12()
    {
        // EphemeralKeySet keeps the private key in memory instead of persisting it. macOS does not
        // support that flag, so the default key set is used there.
        X509KeyStorageFlags flags = OperatingSystem.IsMacOS() ? X509KeyStorageFlags.DefaultKeySet : X509KeyStorageFlags.EphemeralKeySet;
        return X509CertificateLoader.LoadPkcs12FromFile(_credential, _certificatePassword, flags);
    }

    private X509Certificate2 LoadFromWindowsStore()
    {
        string[] parts = _credential.Split('\\');
        // Cert:\CurrentUser\My\<thumbprint> splits into four parts. Only the My store and a
        // thumbprint of exactly 40 hex digits are accepted.
        if (parts.Length != 4 ||
            !parts[0].Equals("Cert:", StringComparison.OrdinalIgnoreCase) ||
            !parts[2].Equals("My", StringComparison.OrdinalIgnoreCase) ||
            parts[3].Length != 40 || !parts[3].All(char.IsAsciiHexDigit))
        {
            throw InvalidStorePath();
        }
        // CurrentUserOrLocalMachine searches the current user's store first and then the machine
        // store.
        StoreLocation[] locations = parts[1].ToUpperInvariant() switch
        {
            "CURRENTUSER" => [StoreLocation.CurrentUser],
            "LOCALMACHINE" => [StoreLocation.LocalMachine],
            "CURRENTUSERORLOCALMACHINE" => [StoreLocation.CurrentUser, StoreLocation.LocalMachine],
            _ => throw InvalidStorePath(),
        };
        // The path is validated before the platform check, so a malformed path reports the format
        // error on any OS.
        if (!OperatingSystem.IsWindows())
        {
            throw new ConnectionConfigurationException("Cert: paths require Windows. Use a PKCS#12 certificate file on this platform.");
        }
        foreach (StoreLocation location in locations)
        {
            using var store = new X509Store(StoreName.My, location);
            // OpenExistingOnly avoids creating a missing store. The resulting
            // CryptographicException is turned into a configuration error by LoadCertificate.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection found = store.Certificates;
            try
            {
                foreach (X509Certificate2 certificate in found)
                {
                    if (string.Equals(certificate.Thumbprint, parts[3], StringComparison.OrdinalIgnoreCase))
                    {
                        // A copy is returned because every certificate in the collection,
                        // including the match, is disposed in the finally below.
                        return new X509Certificate2(certificate);
                    }
                }
            }
            finally
            {
                foreach (X509Certificate2 certificate in found)
                {
                    certificate.Dispose();
                }
            }
        }
        throw new ConnectionConfigurationException("The client certificate was not found in the specified Windows certificate store.");
    }

    private static ConnectionConfigurationException InvalidStorePath()
        => new(@"Use Cert:\CurrentUser\My\<thumbprint> or Cert:\LocalMachine\My\<thumbprint> with a 40-digit hexadecimal thumbprint.");

    /// <summary>
    /// Lets MSAL send its requests through the injected HttpClient instead of creating its own.
    /// </summary>
    internal sealed class MsalHttpClientFactory(HttpClient client) : IMsalHttpClientFactory
    { public HttpClient GetHttpClient() => client; }
}
