// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// Usage: dataverse-standin [port, 0 = a free one] [CA PEM file to write]
// It listens on 127.0.0.1:port as an HTTPS proxy: each CONNECT is piped to a loopback Kestrel port whose TLS certificate
// is minted for the asked host by a test CA made at start. When ready it prints the two settings a run exports.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DataverseStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 0;
        string caFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), $"dataverse-standin-{Environment.ProcessId}-ca.pem"));
        var authority = new TestAuthority();
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "data"));

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0,
            listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, host) => authority.For(host ?? "localhost"))));
        var app = builder.Build();
        if (Environment.GetEnvironmentVariable("STANDIN_LOG") == "1")
            app.Use(async (context, next) =>
            {
                await next();
                Console.Error.WriteLine($"standin: {context.Request.Method} {context.Request.Host}{context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
            });
        Entra.Map(app, store);
        Dataverse.Map(app, store);
        await app.StartAsync();

        int kestrelPort = new Uri(app.Urls.First()).Port;
        var proxy = new TcpListener(IPAddress.Loopback, port);
        proxy.Start();
        await File.WriteAllTextAsync(caFile, authority.Pem);
        Console.WriteLine($"HTTPS_PROXY=http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}");
        Console.WriteLine($"SSL_CERT_FILE={caFile}");
        Console.Out.Flush();
        _ = Task.Run(async () =>
        {
            while (true) _ = TunnelAsync(await proxy.AcceptTcpClientAsync(), kestrelPort);
        });
        await app.WaitForShutdownAsync();
        proxy.Stop();
    }

    // CONNECT host:port HTTP/1.1 ... -> 200, then bytes both ways to Kestrel (which sees the host through TLS SNI and the Host header).
    private static async Task TunnelAsync(TcpClient client, int kestrelPort)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && head.Length < 8192)
            {
                if (await stream.ReadAsync(one) == 0) return;
                head.Append((char)one[0]);
            }
            if (!head.ToString().StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
            {
                await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                return;
            }
            using var upstream = new TcpClient();
            await upstream.ConnectAsync(IPAddress.Loopback, kestrelPort);
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            var server = upstream.GetStream();
            await Task.WhenAny(stream.CopyToAsync(server), server.CopyToAsync(stream));
        }
    }
}
