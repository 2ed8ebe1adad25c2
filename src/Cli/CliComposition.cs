/*
 * Builds the command-line application and connects each command to services that are created only
 * when first needed. One HttpClient and one resolved data directory, both lazy, are shared by
 * everything this instance builds. Profile stores, connection sets and authentication objects are
 * derived from them inside each command. The environment commands, the two language servers and
 * the backend server receive factories or lazy values rather than finished objects, so storage and
 * HTTP are set up only when a command reaches them. Dispose releases the HttpClient only if some
 * command created it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.Cli.FetchXml;
using BraneNia.Connections;

namespace BraneNia.Cli;

internal sealed class CliComposition : IDisposable
{
    private static readonly Guid DefaultClientId = new("00000000-0000-0000-0000-000000000000");
    /// <summary>
    /// The data directory is resolved at most once per instance, on first use, so an invalid
    /// BRANENIA_HOME raises its error only when a command needs storage.
    /// </summary>
    private readonly Lazy<string> dataDirectory = new(ResolveDataDirectory);
    /// <summary>
    /// This one client is passed to every connection and authentication object built here, so they
    /// share its connection pool.
    /// </summary>
    private readonly Lazy<HttpClient> http = new(CreateHttpClient);

    private static HttpClient CreateHttpClient()
    {
        // Redirects are not followed and cookies are not kept, so a request goes only to the
        // address it names and carries no state from earlier responses. Pooled connections are
        // replaced after five minutes, which lets long-running servers pick up DNS changes.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = System.Net.DecompressionMethods.Brotli
                | System.Net.DecompressionMethods.Deflate
                | System.Net.DecompressionMethods.GZip,
        };
        // The proxy settings change only when BRANENIA_VS_HOST is exactly "1". A blank or missing
        // BRANENIA_VS_PROXY then turns proxy use off, and any other value becomes the proxy
        // address. Otherwise the handler keeps its default proxy behaviour.
        if (Environment.GetEnvironmentVariable("BRANENIA_VS_HOST") == "1")
        {
            var proxy = Environment.GetEnvironmentVariable("BRANENIA_VS_PROXY");
            handler.UseProxy = !string.IsNullOrWhiteSpace(proxy);
            if (handler.UseProxy) handler.Proxy = new WebProxy(proxy);
        }
        // With an infinite timeout, a request ends only when it completes or its cancellation
        // token fires.
        return new(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Building the store forces the data directory to resolve, so a configuration error can
    /// surface here.
    /// </summary>
    private FileEnvironmentProfileStore CreateProfileStore() =>
        new FileEnvironmentProfileStore(Path.Combine(dataDirectory.Value, "profiles"));

    public CliApplication CreateApplication()
    {
        // The environment commands and the FetchXML run command share this single lazy store, so
        // at most one store is created per application.
        var profiles = new Lazy<IEnvironmentProfileStore>(CreateProfileStore);
        // Unlike the backend server, which chooses its own settings, profile tests started from
        // here always pass the default interactive method and a zero owner to TestProfileAsync.
        var environments = new EnvironmentCommands(
            profiles,
            profile => CreateAuthentication(profile),
            profile => new DataverseClient(http.Value, CreateAuthentication(profile)),
            CreateAppConnection,
            (profile, show, token) => TestProfileAsync(profile, InteractiveSignInMethod.Default, 0, show, token));
        return new CliApplication(
            typeof(CliComposition).Assembly.GetName().Version!.ToString(3),
            environments.Group,
            new CliGroup(
                "odata",
                "Work with OData request documents.",
                [new CliCommand("lsp", "Run the OData language server over standard I/O.", null,
                    [new CliOption("--stdio", null, true)], ServeODataAsync)]),
            new CliGroup(
                "fetchxml",
                "Work with FetchXML query documents.",
                [new CliCommand("lsp", "Run the FetchXML language server over standard I/O.", null,
                    [new CliOption("--stdio", null, true)], ServeFetchXmlAsync),
                 new FetchXmlRunCommand(profiles, new(() => new(http.Value, profile => CreateAuthentication(profile)))).Command]),
            new CliGroup("backend", "Host the local editor backend.",
                [new CliCommand("serve", "Run the versioned standard-I/O backend protocol.", null, [], ServeAsync)]));
    }

    private async Task ServeODataAsync(CommandContext context)
    {
        using var input = Console.OpenStandardInput();
        await using var output = Console.OpenStandardOutput();
        // Each OData server run gets its own lazy store and connection set, separate from those
        // built in CreateApplication.
        Lazy<IEnvironmentProfileStore> profiles = new(CreateProfileStore);
        Lazy<BackendConnections> connections = new(() => new(
            http.Value, profile => CreateAuthentication(profile)));
        // Each call looks the profile up again by name and checks its organization URL. A profile
        // that is removed or repointed while the server runs therefore fails the request instead
        // of sending it to another organization.
        Task<EnvironmentProfile> FindAsync(string name, Uri organizationUrl, CancellationToken token) =>
            EnvironmentCommands.FindSelectedProfileAsync(profiles.Value, name, organizationUrl, token);
        // The method first tries an existing token lease. It signs in interactively and retries
        // once only when three things hold: sign-in is required, the client named a method, and
        // the profile uses user authentication. "wam" selects the Windows broker and any other
        // method the system browser. The owner value is passed on as a native handle, and a
        // missing principal is returned as an empty string.
        async Task<string> AuthenticateAsync(DataverseEnvironment environment, string? method, long owner, CancellationToken token)
        {
            var current = await FindAsync(environment.Name, new Uri(environment.Url), token);
            try
            {
                return (await connections.Value.GetTokenLeaseAsync(current, token)).Principal ?? "";
            }
            catch (SignInRequiredException) when (method is not null && current.AppAuthentication is null)
            {
                await connections.Value.SignInAsync(current,
                    method == "wam" ? InteractiveSignInMethod.WindowsBroker : InteractiveSignInMethod.SystemBrowser,
                    (nint)owner, _ => Task.CompletedTask, token);
                return (await connections.Value.GetTokenLeaseAsync(current, token)).Principal ?? "";
            }
        }
        async Task<HttpResponseMessage> SendAsync(DataverseEnvironment environment, HttpRequestMessage request, CancellationToken token, string principal) =>
            await connections.Value.SendAsync(await FindAsync(environment.Name, new Uri(environment.Url), token), request, token, principal);
        // This sends a GET for a relative Web API v9.2 path with the given Accept type. A
        // non-success status throws before the body is read. The body stream is handed to the
        // reader and disposed after the reader returns.
        async Task<T> ReadAsync<T>(
            ODataEnvironment environment, string path, string mediaType,
            Func<Stream, CancellationToken, Task<T>> read, CancellationToken token)
        {
            var current = await FindAsync(environment.Name, environment.OrganizationUrl, token);
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/data/v9.2/" + path);
            request.Headers.Accept.ParseAdd(mediaType);
            using var response = await connections.Value.SendAsync(current, request, token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            return await read(stream, token);
        }
        // The server receives four metadata loaders and a session factory. The loaders read the
        // $metadata schema, alternate keys with their index status for each entity set, choice
        // options for a column, and column details.
        await ODataLanguageServer.RunAsync(input, output, context.CancellationToken,
            (environment, token) => ReadAsync(
                environment, "$metadata", "application/xml",
                DataverseODataSchema.ReadAsync, token),
            (environment, token) => ReadAsync(
                environment,
                "EntityDefinitions?$select=EntitySetName&$expand=Keys($select=KeyAttributes,EntityKeyIndexStatus)",
                "application/json",
                DataverseAlternateKeys.ReadAsync, token),
            async (environment, column, token) =>
            {
                // Choice options need two requests. The first reads the column's AttributeType.
                // The second casts the attribute to that type so its option sets can be expanded;
                // a type value T gives path + "/Microsoft.Dynamics.CRM.T?$select=…". A null type
                // returns Empty without making the second request.
                var path = column.MetadataPath;
                var type = await ReadAsync(
                    environment, path + "?$select=AttributeType", "application/json",
                    DataverseChoiceOptions.ReadMetadataTypeAsync, token);
                return type is null ? DataverseChoiceOptions.Empty : await ReadAsync(
                    environment, path + "/Microsoft.Dynamics.CRM." + type
                        + "?$select=LogicalName&$expand=OptionSet,GlobalOptionSet",
                    "application/json", DataverseChoiceOptions.ReadAsync, token);
            },
            (environment, column, token) => ReadAsync(
                environment,
                column.MetadataPath
                    + "?$select=DisplayName,Description,SchemaName,AttributeType,RequiredLevel"
                    + ",IsValidForCreate,IsValidForUpdate",
                "application/json", DataverseColumnDetails.ReadAsync, token),
            () => new ODataExecutionSession(AuthenticateAsync, SendAsync));
    }

    private async Task ServeFetchXmlAsync(CommandContext context)
    {
        using var input = Console.OpenStandardInput();
        await using var output = Console.OpenStandardOutput();
        // The FetchXML server receives lazy values, so it builds the store and connections only
        // when it first needs them.
        await FetchXml.FetchXmlLanguageServer.RunAsync(input, output,
            new Lazy<IEnvironmentProfileStore>(CreateProfileStore),
            new Lazy<BackendConnections>(() => new(http.Value, profile => CreateAuthentication(profile))),
            context.CancellationToken);
    }

    private async Task ServeAsync(CommandContext context)
    {
        // The StreamWriter is disposed when the server returns, which flushes any buffered output.
        using var input = new StreamReader(Console.OpenStandardInput());
        await using var output = new StreamWriter(Console.OpenStandardOutput());
        // The backend server receives TestProfileAsync itself, so its callers choose the sign-in
        // method and owner.
        var server = new BackendServer(
            CreateProfileStore(),
            new BackendConnections(http.Value, profile => CreateAuthentication(profile)),
            TestProfileAsync);
        await server.RunAsync(input, output, context.CancellationToken);
    }

    private IDataverseConnection CreateAppConnection(AppAuthenticationProfile profile)
    {
        var http = this.http.Value;
        // App-only connections get tokens from the configured app credential instead of a user
        // sign-in. They still share the same HttpClient.
        return new DataverseClient(http, AppCredentialConfiguration.CreateTokenProvider(http, profile));
    }

    private IEnvironmentAuthentication CreateAuthentication(EnvironmentProfile profile, string? cacheDirectory = null)
    {
        // The client ID comes from the profile's user authentication, then BRANENIA_CLIENT_ID,
        // then DefaultClientId. The tenant ID comes from the profile, then BRANENIA_TENANT_ID,
        // with no further default.
        var clientId = profile.UserAuthentication?.ClientId ?? AppCredentialConfiguration.ReadId("BRANENIA_CLIENT_ID") ?? DefaultClientId;
        var tenantId = profile.UserAuthentication?.TenantId ?? AppCredentialConfiguration.ReadId("BRANENIA_TENANT_ID");
        var authDirectory = cacheDirectory ?? Path.Combine(dataDirectory.Value, "auth");
        // When the tenant is known, MSAL authentication is built directly. Without a tenant, the
        // discovering wrapper receives a factory that builds the same MSAL object once it finds
        // the tenant. A cacheDirectory argument replaces the shared "auth" folder.
        return tenantId is { } id
            ? new MsalEnvironmentAuthentication(new(clientId, id), authDirectory, http.Value)
            : new TenantDiscoveringAuthentication(
                http.Value, authDirectory, clientId,
                id => new MsalEnvironmentAuthentication(new(clientId, id), authDirectory, http.Value));
    }

    private async Task<WhoAmIResult> TestProfileAsync(
        EnvironmentProfile profile, InteractiveSignInMethod? method,
        nint owner, Func<string, Task> showInstructions, CancellationToken cancellationToken)
    {
        // App-only profiles are tested with their app credentials. A null method means the test
        // relies on the existing sign-in cache and signs nobody in.
        if (profile.AppAuthentication is { } app)
            return await CreateAppConnection(app).WhoAmIAsync(profile, cancellationToken);
        if (method is null)
            return await new DataverseClient(http.Value, CreateAuthentication(profile))
                .WhoAmIAsync(profile, cancellationToken);
        // An interactive test signs in to a new folder named with a fresh GUID, so it neither
        // reads nor overwrites the saved sign-in cache.
        var directory = Path.Combine(dataDirectory.Value, "auth", "draft-" + Guid.NewGuid().ToString("N"));
        try
        {
            var authentication = CreateAuthentication(profile, directory);
            await authentication.SignInAsync(profile, method.Value, showInstructions, cancellationToken, owner);
            return await new DataverseClient(http.Value, authentication).WhoAmIAsync(profile, cancellationToken);
        }
        finally
        {
            // The draft folder is removed whether the test succeeds or fails. A folder that was
            // never created is ignored.
            try { Directory.Delete(directory, true); }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static string ResolveDataDirectory()
    {
        // A non-empty BRANENIA_HOME must be fully qualified and is then normalised, so
        // C:\data\..\bn becomes C:\bn. A relative value such as "data" throws.
        var explicitDirectory = Environment.GetEnvironmentVariable("BRANENIA_HOME");
        if (!string.IsNullOrEmpty(explicitDirectory))
        {
            if (!Path.IsPathFullyQualified(explicitDirectory))
                throw new ConnectionConfigurationException(
                    "BRANENIA_HOME must be an absolute directory path.");
            return Path.GetFullPath(explicitDirectory);
        }
        // DoNotVerify returns the path without checking that the folder exists. An empty result
        // fails the qualification check below and throws with guidance.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (!Path.IsPathFullyQualified(appData))
            throw new ConnectionConfigurationException(
                "The user data directory is unavailable. Set BRANENIA_HOME to a private absolute directory.");
        return Path.Combine(appData, "BraneNia", "Cli");
    }

    public void Dispose()
    {
        // Checking IsValueCreated avoids creating a client only to dispose it.
        if (http.IsValueCreated) http.Value.Dispose();
    }
}
