using BraneNia.Cli;
using BraneNia.Cli.FetchXml;
using BraneNia.Connections;

namespace BraneNia.Tests;

/// <summary>`branenia fetchxml run` with an app-only profile; the Dataverse calls need the stand-in (with-standin.sh).</summary>
public sealed class FetchXmlRunTests : IDisposable
{
    private const string Query = """
        <fetch>
          <entity name="account">
            <attribute name="name" />
            <attribute name="revenue" />
            <order attribute="name" />
            <filter>
              <condition attribute="name" operator="like" value="{{prefix}}%" />
              <condition attribute="revenue" operator="ge" value="{{minimum:0}}" />
            </filter>
            <link-entity name="contact" from="contactid" to="primarycontactid" alias="c" link-type="outer">
              <attribute name="fullname" />
            </link-entity>
          </entity>
        </fetch>
        """;

    private readonly string home = Directory.CreateTempSubdirectory("branenia-fetchxml-").FullName;

    public void Dispose() => Directory.Delete(home, true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(home, name);
        File.WriteAllText(path, text);
        return path;
    }

    private async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var store = new Lazy<IEnvironmentProfileStore>(() => new FileEnvironmentProfileStore(Path.Combine(home, "profiles")));
        var environments = new EnvironmentCommands(store,
            _ => throw new NotSupportedException(), _ => throw new NotSupportedException(),
            _ => throw new NotSupportedException(), (_, _, _) => throw new NotSupportedException());
        var connections = new Lazy<BackendConnections>(() => new(new HttpClient(), _ => throw new NotSupportedException()));
        var app = new CliApplication("1.0.0", environments.Group,
            new CliGroup("fetchxml", "Work with FetchXML query documents.", [new FetchXmlRunCommand(store, connections).Command]));
        var code = await app.RunAsync(args, output, error, CancellationToken.None);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task MissingParameterAndMalformedFileExitTwoBeforeAnyCall()
    {
        var query = Write("q.fetch", Query);
        var missing = await RunAsync("fetchxml", "run", query, "--param", "minimum=5");
        Assert.Equal((2, "Missing required FetchXML parameter 'prefix'."), (missing.Code, missing.Error.Trim()));
        var malformed = await RunAsync("fetchxml", "run", Write("bad.fetch", "<fetch><entity name=\"account\"></fetch>"));
        Assert.Equal(2, malformed.Code);
        Assert.StartsWith("FetchXML is invalid XML at line 1", malformed.Error);
        var twice = await RunAsync("fetchxml", "run", query, "--output", "csv", "--output", "json");
        Assert.Equal((2, "Specify --output once."), (twice.Code, twice.Error.Trim()));
    }
}
