/*
 * Validates and holds the settings for app-only sign-in: credential kind, client ID, optional
 * tenant ID, a credentials prefix, an optional secret reference and an optional certificate store
 * path. The JSON constructor runs every check, so a deserialized profile is held to the same rules
 * as one built in code, and any broken rule throws ConnectionConfigurationException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BraneNia.Connections;

public sealed partial record AppAuthenticationProfile
{
    [JsonConstructor]
    public AppAuthenticationProfile(
        AppCredentialKind kind,
        Guid clientId,
        Guid? tenantId,
        string credentials,
        AppSecretReference? secretReference = null,
        string? certificateStorePath = null)
    {
        // A null tenant is accepted for the other kinds but not for Federated. An empty GUID is
        // rejected for either ID, and a cast integer outside the enum fails Enum.IsDefined.
        if (!Enum.IsDefined(kind) ||
            clientId == Guid.Empty ||
            (tenantId == Guid.Empty) ||
            (tenantId is null && kind == AppCredentialKind.Federated))
        {
            throw new ConnectionConfigurationException("An app-only profile requires an authentication method and valid client and tenant IDs.");
        }
        Kind = kind; ClientId = clientId; TenantId = tenantId; Credentials = ValidateCredentials(credentials);
        if (kind == AppCredentialKind.Federated && secretReference is not null)
        {
            throw new ConnectionConfigurationException("Federated authentication uses a token file and does not accept a secret reference.");
        }
        SecretReference = secretReference;
        // The prefix test ignores case, so cert:\CurrentUser\My\... passes on a Certificate
        // profile. The same path on a ClientSecret profile throws.
        if (certificateStorePath is not null && (kind != AppCredentialKind.Certificate || !certificateStorePath.StartsWith(@"Cert:\", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ConnectionConfigurationException("Use a Windows certificate store path for a certificate profile.");
        }
        CertificateStorePath = certificateStorePath;
    }

    public AppCredentialKind Kind { get; }
    public Guid ClientId { get; }
    public Guid? TenantId { get; }
    public string Credentials { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AppSecretReference? SecretReference { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CertificateStorePath { get; }

    public static string ValidateCredentials(string? credentials)
    {
        if (credentials is null || !CredentialsPattern().IsMatch(credentials))
        {
            throw new ConnectionConfigurationException("Use an environment variable prefix for --credentials, such as DEV or QA.");
        }
        return credentials;
    }

    /// <summary>
    /// The name starts with a letter or underscore, followed by up to 63 letters, digits or
    /// underscores, so 1 to 64 characters. DEV and QA_2 match, while 2QA and DEV-1 do not. \z
    /// rejects a trailing newline that $ would allow.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z_][A-Za-z0-9_]{0,63}\z")]
    private static partial Regex CredentialsPattern();
}
