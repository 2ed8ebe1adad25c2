using BraneNia.Cli;
using BraneNia.Connections;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraneNia.Tests;

/// <summary>Runs the program's application as its start joins it, in a fresh BRANENIA_HOME.</summary>
internal sealed class TestCli : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("branenia-").FullName;

    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var store = new Lazy<IEnvironmentProfileStore>(() => new FileEnvironmentProfileStore(Path.Combine(Home, "profiles")));
        var environments = new EnvironmentCommands(store,
            _ => throw new NotSupportedException(), _ => throw new NotSupportedException(),
            _ => throw new NotSupportedException(), (_, _, _) => throw new NotSupportedException());
        var code = await new CliApplication("1.0.0", environments.Group).RunAsync(args, output, error, CancellationToken.None);
        return (code, output.ToString(), error.ToString());
    }

    public void Dispose() => Directory.Delete(Home, true);
}
