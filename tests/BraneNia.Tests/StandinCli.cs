using BraneNia.Cli;
using BraneNia.Connections;

namespace BraneNia.Tests;

/// <summary>
/// The env commands joined as CliComposition joins them, in a fresh BRANENIA_HOME, reaching the Dataverse and sign-in stand-in
/// through the HTTPS_PROXY and SSL_CERT_FILE that stubs/Dataverse/with-standin.sh exports.
/// </summary>
internal sealed class StandinCli : IDisposable
{
    public const string Url = "https://contoso.crm.example.test";
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
    private readonly Dictionary<string, string?> saved = [];

    public StandinCli()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTPS_PROXY")),
            "Run the tests under stubs/Dataverse/with-standin.sh: they need the Dataverse and sign-in stand-in.");
    }

    public string Home { get; } = Directory.CreateTempSubdirectory("branenia-").FullName;

    /// <summary>Sets an environment variable for this test; Dispose restores it.</summary>
    public void Set(string name, string? value)
    {
        saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var store = new Lazy<IEnvironmentProfileStore>(() => new FileEnvironmentProfileStore(Path.Combine(Home, "profiles")));
        var environments = new EnvironmentCommands(store,
            profile => CreateAuthentication(profile),
            profile => new DataverseClient(Http, CreateAuthentication(profile)),
            app => new DataverseClient(Http, AppCredentialConfiguration.CreateTokenProvider(Http, app)),
            TestProfileAsync);
        var code = await new CliApplication("1.0.0", environments.Group).RunAsync(args, output, error, CancellationToken.None);
        return (code, output.ToString(), error.ToString());
    }

    private IEnvironmentAuthentication CreateAuthentication(EnvironmentProfile profile, string? cacheDirectory = null)
    {
        var clientId = AppCredentialConfiguration.ReadId("BRANENIA_CLIENT_ID") ?? Guid.Empty;
        var authDirectory = cacheDirectory ?? Path.Combine(Home, "auth");
        return AppCredentialConfiguration.ReadId("BRANENIA_TENANT_ID") is { } id
            ? new MsalEnvironmentAuthentication(new(clientId, id), authDirectory, Http)
            : new TenantDiscoveringAuthentication(Http, authDirectory, clientId,
                id => new MsalEnvironmentAuthentication(new(clientId, id), authDirectory, Http));
    }

    private async Task<WhoAmIResult> TestProfileAsync(EnvironmentProfile profile, Func<string, Task> show, CancellationToken token)
    {
        if (profile.AppAuthentication is { } app)
            return await new DataverseClient(Http, AppCredentialConfiguration.CreateTokenProvider(Http, app)).WhoAmIAsync(profile, token);
        var authentication = CreateAuthentication(profile, Path.Combine(Home, "auth", "draft"));
        await authentication.SignInAsync(profile, InteractiveSignInMethod.Default, show, token);
        return await new DataverseClient(Http, authentication).WhoAmIAsync(profile, token);
    }

    public void Dispose()
    {
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Home, true);
    }
}
