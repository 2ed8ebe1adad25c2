namespace BraneNia.Tests;

/// <summary>
/// The program as CliComposition joins it, reaching the Dataverse and sign-in stand-in
/// through the HTTPS_PROXY and SSL_CERT_FILE that stubs/Dataverse/with-standin.sh exports.
/// </summary>
internal sealed class StandinCli : TestCli
{
    public const string Url = "https://contoso.crm.example.test";

    public StandinCli()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTPS_PROXY")),
            "Run the tests under stubs/Dataverse/with-standin.sh: they need the Dataverse and sign-in stand-in.");
    }
}
