/*
 * Runs the branenia command line through TestCli and checks the text and exit codes of the
 * environment commands: help and version output, adding, selecting, listing, renaming and removing
 * profiles, and usage errors. xUnit builds a new instance of the class for each test, so each test
 * gets its own TestCli, and Dispose releases it. Within one test, state carries from call to call
 * through the profile catalog that TestCli keeps under its Home directory.
 */
namespace BraneNia.Tests;

public sealed class EnvironmentCommandTests : IDisposable
{
    private const string Url = "https://contoso.crm.example.test";
    /// <summary>
    /// Created per test instance, so a test starts with no profiles and sees none from another
    /// test.
    /// </summary>
    private readonly TestCli cli = new();

    public void Dispose() => cli.Dispose();

    [Fact]
    public async Task HelpAndVersion()
    {
        Assert.Contains("env|environment", (await cli.RunAsync()).Output);
        Assert.Equal("1.0.0", (await cli.RunAsync("--version")).Output.Trim());
        Assert.Contains("odata", (await cli.RunAsync("--help")).Output);
        Assert.Contains("Actions:", (await cli.RunAsync("env", "--help")).Output);
        Assert.StartsWith("Usage: branenia env add <name> --url <url> [--auth", (await cli.RunAsync("env", "add", "--help")).Output);
    }

    [Fact]
    public async Task AddListUseRenameRemove()
    {
        // Url has no trailing slash, but the output shows it with one, so the stored organization
        // URL ends in "/". --no-login adds the profile without signing in.
        Assert.Equal($"Added dev\t{Url}/", (await cli.RunAsync("env", "add", "dev", "--url", Url, "--no-login")).Output.Trim());
        await cli.RunAsync("env", "add", "qa", "--url", "https://qa.crm.example.test", "--no-login");
        Assert.Equal("Current environment: dev", (await cli.RunAsync("env", "use", "dev")).Output.Trim());
        // The list marks the current environment with "* ", separates name and URL with a tab, and
        // shows dev before qa.
        Assert.Equal($"* dev\t{Url}/\nqa\thttps://qa.crm.example.test/", (await cli.RunAsync("env", "list")).Output.Trim());
        Assert.Equal("Renamed dev to test.", (await cli.RunAsync("environment", "rename", "dev", "--to", "test")).Output.Trim());
        // Renaming the current environment also moves the Current pointer in catalog.json to the
        // new name.
        Assert.Contains("\"Current\":\"test\"", File.ReadAllText(Path.Combine(cli.Home, "profiles", "catalog.json")));
        Assert.Equal("Removed test.", (await cli.RunAsync("env", "remove", "test")).Output.Trim());
        // After the current environment is removed, qa is listed without a "* " marker, so no
        // environment is current.
        Assert.Equal("qa\thttps://qa.crm.example.test/", (await cli.RunAsync("env", "list")).Output.Trim());
    }

    /// <summary>
    /// Each row gives the expected start of the error text, then the arguments; params string[]
    /// collects everything after the message.
    /// </summary>
    [Theory]
    [InlineData("Use an HTTPS Dataverse organization root URL", "env", "add", "dev", "--url", "http://contoso.example.test", "--no-login")]
    [InlineData("Provide a value for --to.", "env", "rename", "dev", "--to", "")]
    [InlineData("Unknown env action.", "env", "sync")]
    [InlineData("Unknown command.", "nothing")]
    [InlineData("Unknown option.", "env", "list", "--all")]
    [InlineData("Specify --url once.", "env", "add", "dev", "--url", Url, "--url", Url)]
    [InlineData("Specify --url.", "env", "add", "dev")]
    [InlineData("Provide <name>.", "env", "use")]
    [InlineData("Unexpected positional argument.", "env", "list", "extra")]
    [InlineData("Environment 'ghost' does not exist.", "env", "use", "ghost")]
    [InlineData("Use --auth with --credentials", "env", "add", "dev", "--url", Url, "--credentials", "DEV")]
    public async Task UsageErrorsExitTwo(string message, params string[] args)
    {
        var (code, _, error) = await cli.RunAsync(args);
        Assert.Equal(2, code);
        // StartsWith is used because some messages go on after the part checked here.
        Assert.StartsWith(message, error);
    }

    [Fact]
    public async Task StoreRefusesDuplicatesAndRenameOntoAnotherName()
    {
        await cli.RunAsync("env", "add", "dev", "--url", Url, "--no-login");
        await cli.RunAsync("env", "add", "qa", "--url", Url, "--no-login");
        // "DEV" clashes with "dev", so names compare case-insensitively, and the error quotes the
        // name as typed. qa was added with the same URL as dev without error, so URLs may repeat.
        var duplicate = await cli.RunAsync("env", "add", "DEV", "--url", Url, "--no-login");
        Assert.Equal((2, "Environment 'DEV' already exists."), (duplicate.Code, duplicate.Error.Trim()));
        var clash = await cli.RunAsync("env", "rename", "dev", "--to", "qa");
        Assert.Equal((2, "Environment 'qa' already exists."), (clash.Code, clash.Error.Trim()));
        var missing = await cli.RunAsync("env", "rename", "ghost", "--to", "other");
        Assert.Equal((2, "Environment 'ghost' does not exist."), (missing.Code, missing.Error.Trim()));
    }
}
