using BraneNia.Cli;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraneNia.Tests;

/// <summary>Runs the program's application as its start joins it (CliComposition), in a fresh BRANENIA_HOME.</summary>
internal class TestCli : IDisposable
{
    private readonly Dictionary<string, string?> saved = [];

    public string Home { get; } = Directory.CreateTempSubdirectory("branenia-").FullName;

    /// <summary>Sets an environment variable for this test; Dispose restores it.</summary>
    public void Set(string name, string? value)
    {
        saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        Set("BRANENIA_HOME", Home);
        var output = new StringWriter();
        var error = new StringWriter();
        using var composition = new CliComposition();
        var code = await composition.CreateApplication().RunAsync(args, output, error, CancellationToken.None);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>Adds an app-only client-secret profile for the stand-in, its credentials in APP_* for this test.</summary>
    public async Task AddAppProfileAsync(string name)
    {
        Set("APP_CLIENT_ID", BackendProcess.AppClient);
        Set("APP_TENANT_ID", BackendProcess.Tenant);
        Set("APP_CLIENT_SECRET", "secret");
        Assert.Equal(0, (await RunAsync("env", "add", name, "--url", BackendProcess.Url, "--auth", "client-secret", "--credentials", "APP")).Code);
    }

    public void Dispose()
    {
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Home, true);
    }
}
