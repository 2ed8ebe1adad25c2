/*
 * Drives the command-line program against the Dataverse and sign-in test server through app-only
 * client secret, certificate and federated profiles, device-code login and logout, and browser
 * sign-in. Each test gets its own TestCli home, and the constructor sets the environment variables
 * the profiles read. Expected user ids come from Derive, which rebuilds the ids the server assigns
 * to apps and users.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace BraneNia.Tests;

/// <summary>Sign-in and identity against the Dataverse and sign-in stand-in (run under stubs/Dataverse/with-standin.sh).</summary>
public sealed class SignInTests : IDisposable
{
    private const string Url = StandinCli.Url;
    /// <summary>
    /// The tenant id is shared by the BRANENIA_ and DEV_ variables, and device-code user ids are
    /// built from it.
    /// </summary>
    private const string Tenant = "7a1b2c3d-0000-4000-8000-00000000abcd";
    /// <summary>
    /// Every app-only profile here signs in as this client, so all of them expect the id
    /// Derive("app:" + AppClient).
    /// </summary>
    private const string AppClient = "5e6f7a8b-0000-4000-8000-000000000001";
    /// <summary>
    /// The cli restores every variable set through it and deletes its home when the test class is
    /// disposed.
    /// </summary>
    private readonly StandinCli cli = new();

    public SignInTests()
    {
        cli.Set("BRANENIA_CLIENT_ID", "5e6f7a8b-0000-4000-8000-000000000002");
        cli.Set("BRANENIA_TENANT_ID", Tenant);
        cli.Set("DEV_CLIENT_ID", AppClient);
        cli.Set("DEV_TENANT_ID", Tenant);
        // Profiles added with "--credentials DEV" read the DEV_ variables, so each test starts
        // with a complete client-secret credential.
        cli.Set("DEV_CLIENT_SECRET", "secret");
    }

    public void Dispose() => cli.Dispose();

    /// <summary>
    /// Reads the userId property from the JSON that "env whoami --output json" prints.
    /// </summary>
    private static Guid UserId(string json) => JsonDocument.Parse(json).RootElement.GetProperty("userId").GetGuid();

    // The stand-in's ids (README, "Dataverse stand-in"): an app is Derive("app:" + client), a user Derive("user:" + tenant + ":" + name).
    private static Guid Derive(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));

    [Fact]
    public async Task AppOnlyClientSecretProfileShowsItsIdentity()
    {
        // These flags are reused for "env test" below, which takes the same profile options
        // without saving a profile.
        string[] flags = ["--url", Url, "--auth", "client-secret", "--credentials", "DEV"];
        Assert.Equal(0, (await cli.RunAsync(["env", "add", "app", .. flags])).Code);
        // Without "env use", a later whoami with no --environment would not know which profile to
        // use.
        Assert.Equal("Current environment: app", (await cli.RunAsync("env", "use", "app")).Output.Trim());
        var text = await cli.RunAsync("env", "whoami");
        var json = await cli.RunAsync("env", "whoami", "--output", "json");
        Assert.Equal((0, 0), (text.Code, json.Code));
        Assert.Equal(Derive("app:" + AppClient), UserId(json.Output));
        // The text form starts with the user id in its D format, followed by the business unit
        // line.
        Assert.StartsWith($"User ID: {Derive("app:" + AppClient):D}\nBusiness unit ID: ", text.Output);
        // Testing an unsaved profile with the same credentials prints the same JSON as whoami on
        // the saved one.
        Assert.Equal(json.Output, (await cli.RunAsync(["env", "test", "app2", .. flags])).Output);
    }

    [Fact]
    public async Task MissingClientSecretExitsTwo()
    {
        // Setting null removes the variable, so the secret is missing and the command exits with 2
        // and names the variable to set.
        cli.Set("DEV_CLIENT_SECRET", null);
        var (code, _, error) = await cli.RunAsync("env", "test", "app", "--url", Url, "--auth", "client-secret", "--credentials", "DEV");
        Assert.Equal((2, "Set the DEV_CLIENT_SECRET environment variable to the app-only credential."), (code, error.Trim()));
    }

    [Fact]
    public async Task CertificateAndFederatedProfilesReachWhoAmI()
    {
        using var key = RSA.Create(2048);
        // The self-signed certificate is valid from a day before to a day after now, so its dates
        // pass checks while the test runs.
        using var certificate = new CertificateRequest("CN=branenia-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(cli.Home, "app.pfx");
        // The PKCS#12 file is exported with the password "pw", which the certificate password
        // variable below must match.
        await File.WriteAllBytesAsync(pfx, certificate.Export(X509ContentType.Pkcs12, "pw"));
        cli.Set("DEV_CLIENT_CERTIFICATE_PATH", pfx);
        cli.Set("DEV_CLIENT_CERTIFICATE_PASSWORD", "pw");
        var tokenFile = Path.Combine(cli.Home, "federated.jwt");
        // The federated profile reads its token from the file named by DEV_FEDERATED_TOKEN_FILE.
        await File.WriteAllTextAsync(tokenFile, "eyJhbGciOiJub25lIn0.eyJzdWIiOiJjaSJ9.");
        cli.Set("DEV_FEDERATED_TOKEN_FILE", tokenFile);

        // Both kinds use the same DEV client id, so each one reaches whoami as the same app.
        foreach (var auth in new[] { "certificate", "federated" })
        {
            await cli.RunAsync("env", "add", auth, "--url", Url, "--auth", auth, "--credentials", "DEV");
            var (code, output, error) = await cli.RunAsync("env", "whoami", "--environment", auth, "--output", "json");
            Assert.True(code == 0, auth + ": " + error);
            Assert.Equal(Derive("app:" + AppClient), UserId(output));
        }
    }

    [Fact]
    public async Task DeviceCodeLoginWhoAmIAndLogout()
    {
        // "--no-login" saves the profile without signing in, so the login commands below are the
        // first sign-in.
        await cli.RunAsync("env", "add", "me", "--url", Url, "--no-login");
        var wam = await cli.RunAsync("env", "login", "--environment", "me", "--method", "wam");
        // WAM is refused with exit code 2 on this platform, and the message points to the browser
        // method.
        Assert.Equal((2, "WAM requires a supported Windows version. Use --method browser here."), (wam.Code, wam.Error.Trim()));

        // Device-code login prints its instructions to the error stream and the success line to
        // the output.
        var login = await cli.RunAsync("env", "login", "--environment", "me", "--method", "device-code");
        Assert.Equal((0, "Signed in to me."), (login.Code, login.Output.Trim()));
        Assert.Contains("enter the code", login.Error);
        var whoami = await cli.RunAsync("env", "whoami", "--environment", "me", "--output", "json");
        Assert.Equal(Derive($"user:{Tenant}:alex@contoso.example.test"), UserId(whoami.Output));

        Assert.Equal("Signed out of me.", (await cli.RunAsync("env", "logout", "--environment", "me")).Output.Trim());
        var after = await cli.RunAsync("env", "whoami", "--environment", "me");
        // After logout whoami exits with 1 and tells the user which login command to run.
        Assert.Equal((1, "Run 'branenia env login --environment me' and retry."), (after.Code, after.Error.Trim()));
    }

    [Fact]
    public async Task AddSignsInWithTheBrowserInTheDiscoveredTenantAndSelectsTheProfile()
    {
        UseStandinBrowser(cli);
        // With no tenant configured, the program discovers the tenant, and the expected user id
        // below uses the discovered tenant id, not Tenant.
        cli.Set("BRANENIA_TENANT_ID", null);

        var add = await cli.RunAsync("env", "add", "me", "--url", Url);
        // One add prints three lines: the added profile with its URL and trailing slash, the
        // sign-in, and the selection of the new profile.
        Assert.Equal((0, $"Added me\t{Url}/\nSigned in to me.\nCurrent environment: me"), (add.Code, add.Output.Trim()));
        var whoami = await cli.RunAsync("env", "whoami", "--output", "json");
        Assert.Equal(Derive("user:8f3c2a1e-5b7d-4c9e-9a61-2d4f0b6e7c13:alex@contoso.example.test"), UserId(whoami.Output));
    }

    /// <summary>The system browser: an xdg-open that posts the stand-in's sign-in form back to the program's localhost listener.</summary>
    internal static void UseStandinBrowser(TestCli cli)
    {
        var bin = Directory.CreateDirectory(Path.Combine(cli.Home, "bin")).FullName;
        var browser = Path.Combine(bin, "xdg-open");
        // The script fetches the sign-in page with the exported certificate file, takes the form
        // action and every name and value pair, joins them with "&" and posts them to the action
        // without the proxy, since the action is the local listener.
        File.WriteAllText(browser, """
            #!/bin/sh
            page=$(curl -s --cacert "$SSL_CERT_FILE" "$1")
            action=$(printf '%s' "$page" | sed -n 's/.*action="\([^"]*\)".*/\1/p')
            data=$(printf '%s' "$page" | grep -o 'name="[^"]*" value="[^"]*"' | sed 's/name="\([^"]*\)" value="\([^"]*\)"/\1=\2/' | paste -sd'&')
            curl -s --noproxy '*' -d "$data" "$action" >/dev/null
            """);
        // The file must be executable for the program to start it as xdg-open from PATH.
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Putting bin first makes this xdg-open win over any system one, and Set restores PATH
        // when the cli is disposed.
        cli.Set("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
}
