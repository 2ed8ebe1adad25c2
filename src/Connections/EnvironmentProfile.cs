/*
 * Validates and normalizes a Dataverse environment profile as it is built or deserialized. The
 * constructor checks the name against `ProfileNamePattern`. `ParseOrganizationUrl` reduces the URL
 * to its scheme and authority. Invalid input fails with `ConnectionConfigurationException`, not
 * with partial state.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace BraneNia.Connections;

public sealed partial record EnvironmentProfile
{
    [JsonConstructor]
    public EnvironmentProfile(
        string name,
        Uri organizationUrl,
        AppAuthenticationProfile? appAuthentication = null,
        UserAuthenticationProfile? userAuthentication = null)
    {
        Name = ValidateName(name);
        OrganizationUrl = ParseOrganizationUrl(organizationUrl?.OriginalString);
        // At most one authentication mode may be set; leaving both null is accepted.
        if (appAuthentication is not null && userAuthentication is not null)
            throw new ConnectionConfigurationException("A profile must use either app-only or user authentication.");
        AppAuthentication = appAuthentication;
        // Null IDs count as unset, but an explicit all-zero GUID for either ID is refused.
        if (userAuthentication?.ClientId is { } clientId && clientId == Guid.Empty ||
            userAuthentication?.TenantId is { } tenantId && tenantId == Guid.Empty)
            throw new ConnectionConfigurationException("Use valid client and tenant IDs in the user profile.");
        UserAuthentication = userAuthentication;
    }

    public string Name { get; }
    public Uri OrganizationUrl { get; }
    /// <summary>
    /// An absent authentication section is left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AppAuthenticationProfile? AppAuthentication { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UserAuthenticationProfile? UserAuthentication { get; }

    public static string ValidateName(string? name)
    {
        if (name is null || !ProfileNamePattern().IsMatch(name))
            throw new ConnectionConfigurationException(
                "Use 1 to 64 letters, digits, spaces, hyphens or underscores for the environment name. Start with a letter or digit.");
        return name;
    }

    public static Uri ParseOrganizationUrl(string? url)
    {
        // The regex allows only https, a host with at least one dot, an optional ":443" and an
        // optional trailing slash, so paths, queries and user info fail. Hosts that parse as IP
        // addresses, loopback hosts and hosts ending in '.' are refused after parsing.
        if (url is null || !OrganizationOriginPattern().IsMatch(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.HostNameType != UriHostNameType.Dns || uri.IsLoopback || uri.Host.EndsWith('.'))
            throw new ConnectionConfigurationException(
                "Use an HTTPS Dataverse organization root URL such as https://contoso.crm.dynamics.com.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// This allows 1 to 64 characters. The first character is a letter or digit, and the lookbehind
    /// rejects a trailing space.
    /// </summary>
    [GeneratedRegex(@"\A[\p{L}\p{Nd}][\p{L}\p{Nd} _-]{0,63}(?<! )\z")]
    private static partial Regex ProfileNamePattern();

    [GeneratedRegex(
        @"\Ahttps://[A-Za-z0-9.-]+\.[A-Za-z0-9.-]+(?::443)?/?\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex OrganizationOriginPattern();
}

/// <summary>
/// Each ID is optional; the `EnvironmentProfile` constructor rejects `Guid.Empty` when an ID is
/// given.
/// </summary>
public sealed record UserAuthenticationProfile(Guid? ClientId = null, Guid? TenantId = null);
