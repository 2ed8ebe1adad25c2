using System.Runtime.InteropServices;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;

namespace BraneNia.Connections;

/// <summary>User sign-in with Microsoft Entra. The sign-in of each organization is kept in a file cache under authDirectory.</summary>
public sealed class MsalEnvironmentAuthentication(UserAuthenticationProfile settings, string authDirectory, HttpClient http)
    : IEnvironmentAuthentication
{
    // On Windows, silent tokens and sign-out also reach the accounts that WAM keeps.
    private static readonly bool[] Brokers = OperatingSystem.IsWindows() ? [false, true] : [false];
    private Task<MsalCacheHelper>? cache;

    public async Task<string> GetAccessTokenAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
        => (await GetTokenLeaseAsync(profile, cancellationToken).ConfigureAwait(false)).Value;

    public async Task<AccessTokenLease> GetTokenLeaseAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
    {
        foreach (var broker in Brokers)
        {
            var app = await CreateAsync(profile, broker).ConfigureAwait(false);
            var account = (await app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();
            if (account is null) continue;
            try
            {
                var result = await app.AcquireTokenSilent(Scopes(profile), account).ExecuteAsync(cancellationToken).ConfigureAwait(false);
                return new AccessTokenLease(result.AccessToken, result.ExpiresOn) { Principal = $"user:{result.TenantId}:{result.UniqueId}" };
            }
            catch (MsalUiRequiredException) { }
            catch (Exception ex) when (ex is MsalException or HttpRequestException)
            {
                throw new ConnectionException("Microsoft Entra token acquisition failed. Check the tenant, app registration, and connectivity.");
            }
        }
        throw new SignInRequiredException();
    }

    public async Task SignInAsync(EnvironmentProfile profile, InteractiveSignInMethod method, Func<string, Task> showInstructions,
        CancellationToken cancellationToken, nint owner = 0)
    {
        var broker = method == InteractiveSignInMethod.WindowsBroker;
        var app = await CreateAsync(profile, broker).ConfigureAwait(false);
        try
        {
            var result = method switch
            {
                InteractiveSignInMethod.DeviceCode => await app.AcquireTokenWithDeviceCode(Scopes(profile), code => showInstructions(code.Message))
                    .ExecuteAsync(cancellationToken).ConfigureAwait(false),
                InteractiveSignInMethod.WindowsBroker => await app.AcquireTokenInteractive(Scopes(profile))
                    .WithParentActivityOrWindow(owner != 0 ? owner : GetConsoleWindow()).ExecuteAsync(cancellationToken).ConfigureAwait(false),
                _ => await app.AcquireTokenInteractive(Scopes(profile)).WithUseEmbeddedWebView(false)
                    .ExecuteAsync(cancellationToken).ConfigureAwait(false),
            };
            foreach (var other in await app.GetAccountsAsync().ConfigureAwait(false))
                if (other.HomeAccountId.Identifier != result.Account.HomeAccountId.Identifier)
                    await app.RemoveAsync(other).ConfigureAwait(false);
        }
        catch (MsalException ex) when (ex.ErrorCode is MsalError.AuthenticationCanceledError or "authorization_declined")
        {
            throw new SignInCancelledException();
        }
        catch (MsalException) when (broker)
        {
            throw new WamSignInException();
        }
        catch (Exception ex) when (ex is MsalException or HttpRequestException)
        {
            throw new ConnectionException("Microsoft Entra sign-in failed. Check the tenant, app registration, and connectivity.");
        }
    }

    public async Task SignOutAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
    {
        foreach (var broker in Brokers)
        {
            var app = await CreateAsync(profile, broker).ConfigureAwait(false);
            foreach (var account in await app.GetAccountsAsync().ConfigureAwait(false))
                await app.RemoveAsync(account).ConfigureAwait(false);
        }
    }

    private static string[] Scopes(EnvironmentProfile profile) => [profile.OrganizationUrl.GetLeftPart(UriPartial.Authority) + "/.default"];

    private async Task<IPublicClientApplication> CreateAsync(EnvironmentProfile profile, bool broker)
    {
        var builder = PublicClientApplicationBuilder.Create(settings.ClientId!.Value.ToString("D"))
            .WithAuthority(AzureCloudInstance.AzurePublic, settings.TenantId?.ToString("D") ?? "organizations", true)
            .WithHttpClientFactory(new MsalAppTokenProvider.MsalHttpClientFactory(http));
        var app = (broker ? builder.WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)) : builder.WithRedirectUri("http://localhost")).Build();
        (await (cache ??= CreateCacheAsync(profile.OrganizationUrl.Host + ".msal.cache")).ConfigureAwait(false)).RegisterCache(app.UserTokenCache);
        return app;
    }

    private async Task<MsalCacheHelper> CreateCacheAsync(string fileName)
    {
        StorageCreationPropertiesBuilder Properties() => new StorageCreationPropertiesBuilder(fileName, authDirectory).WithMacKeyChain("BraneNia", fileName);
        var helper = await MsalCacheHelper.CreateAsync(Properties().WithLinuxKeyring("com.branenia.cli", MsalCacheHelper.LinuxKeyRingDefaultCollection,
            "BraneNia sign-in", new("Cache", fileName), new("Version", "1")).Build()).ConfigureAwait(false);
        try
        {
            helper.VerifyPersistence();
            return helper;
        }
        catch (MsalCachePersistenceException) when (OperatingSystem.IsLinux())
        {
            // No keyring here (a container, or a session without D-Bus): keep the cache as a file only the user can read.
            return await MsalCacheHelper.CreateAsync(Properties().WithLinuxUnprotectedFile().Build()).ConfigureAwait(false);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();
}
