using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace BraneNia.Tests;

/// <summary>
/// `branenia backend serve` as the program starts it, in a fresh BRANENIA_HOME, reaching the Dataverse and sign-in stand-in
/// through the HTTPS_PROXY and SSL_CERT_FILE that stubs/Dataverse/with-standin.sh exports. One request at a time.
/// </summary>
internal sealed class BackendProcess : IDisposable
{
    public const string Url = "https://contoso.crm.example.test";
    public const string Tenant = "8f3c2a1e-5b7d-4c9e-9a61-2d4f0b6e7c13";
    public const string AppClient = "3e0a9c52-6f1d-4b8e-a2c7-5d9b1f04e6a3";
    private readonly string home = Directory.CreateTempSubdirectory("branenia-").FullName;
    private readonly Process process;

    public BackendProcess(string? clientSecret = "s3cret")
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "branenia"), "backend serve")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        start.Environment["BRANENIA_HOME"] = home;
        start.Environment["BRANENIA_CLIENT_ID"] = "51f81489-12ee-4a9e-aaae-a2591f45987d";
        start.Environment["BRANENIA_TENANT_ID"] = Tenant;
        start.Environment["DEV_CLIENT_ID"] = AppClient;
        start.Environment["DEV_TENANT_ID"] = Tenant;
        start.Environment["DEV_CLIENT_SECRET"] = clientSecret;
        process = Process.Start(start)!;
        Ready = Read();
    }

    public JsonObject Ready { get; }

    public static JsonObject Profile(string name, string url = Url) => new() { ["name"] = name, ["organizationUrl"] = url };

    public static JsonObject AppProfile(string name) => new()
    {
        ["name"] = name, ["organizationUrl"] = Url,
        ["appAuthentication"] = new JsonObject { ["kind"] = 3, ["clientId"] = AppClient, ["tenantId"] = Tenant, ["credentials"] = "DEV" },
    };

    public string Send(string operation, JsonObject? fields = null, string? id = null)
    {
        var request = fields ?? [];
        request["id"] = id ??= Guid.NewGuid().ToString();
        request["operation"] = operation;
        WriteLine(request.ToJsonString());
        return id;
    }

    public void WriteLine(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public JsonObject Read() => JsonNode.Parse(process.StandardOutput.ReadLine() ?? throw new EndOfStreamException())!.AsObject();

    /// <summary>Sends a request and reads its events to the last one; a named pipe gets the upload, then its response body is read.</summary>
    public (JsonObject Answer, List<JsonObject> Events, string? Body) Ask(string operation, JsonObject? fields = null, string? upload = null)
    {
        var id = Send(operation, fields);
        var events = new List<JsonObject>();
        string? body = null;
        for (;;)
        {
            var item = Read();
            Assert.Equal(id, (string?)item["id"]);
            switch ((string?)item["kind"])
            {
                case "instructions":
                    events.Add(item);
                    continue;
                case "pipe":
                    using (var pipe = new NamedPipeClientStream(".", (string)item["pipe"]!, PipeDirection.InOut))
                    {
                        pipe.Connect();
                        if (upload is not null) pipe.Write(Encoding.UTF8.GetBytes(upload));
                        body = new StreamReader(pipe).ReadToEnd();
                    }
                    continue;
                default:
                    return (item, events, body);
            }
        }
    }

    /// <summary>Ends the input and returns the exit code.</summary>
    public int Close()
    {
        process.StandardInput.Close();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Sends SIGINT, as Ctrl+C does, and returns the exit code, or null while the server still runs 30 s later.</summary>
    public int? Interrupt()
    {
        Process.Start("kill", ["-INT", process.Id.ToString()]).WaitForExit();
        return process.WaitForExit(30000) ? process.ExitCode : null;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
        Directory.Delete(home, true);
    }
}
