/*
 * The metadata loaders `branenia fetchxml lsp` hands the server: each reads through BackendConnections
 * for the CLI profile the client selected, after checking that the profile still points at the same
 * organization (as the OData server's loaders do). Tables are read by logical name.
 */
using System.Net.Http;
using System.Text.Json;
using BraneNia.Connections;

namespace BraneNia.Cli.FetchXml;

internal sealed partial class FetchXmlLanguageServer
{
    /// <summary>
    /// Hands the three loaders to the other RunAsync overload. The store and connections are lazy,
    /// so neither is created until a loader first runs.
    /// </summary>
    public static Task RunAsync(Stream input, Stream output, Lazy<IEnvironmentProfileStore> profiles, Lazy<BackendConnections> connections, CancellationToken cancellationToken)
    {
        // Every load resolves the profile again from the environment's name and organization URL
        // rather than holding on to one.
        Task<EnvironmentProfile> FindAsync(ODataEnvironment environment, CancellationToken token) =>
            EnvironmentCommands.FindSelectedProfileAsync(profiles.Value, environment.Name, environment.OrganizationUrl, token);
        async Task<T> ReadAsync<T>(ODataEnvironment environment, string path, Func<Stream, CancellationToken, Task<T>> read, CancellationToken token)
        {
            // Each path is appended to the relative Web API v9.2 root, with JSON requested.
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/data/v9.2/" + path);
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await connections.Value.SendAsync(await FindAsync(environment, token), request, token);
            // A non-success status throws, which fails that one load.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            return await read(stream, token);
        }
        // For choices, the column path is cast to its metadata type, for example
        // Microsoft.Dynamics.CRM.PicklistAttributeMetadata, and both the local and the global
        // option set are expanded.
        return RunAsync(input, output, cancellationToken,
            (environment, token) => ReadAsync(environment, "EntityDefinitions?$select=LogicalName", ReadTableNamesAsync, token),
            async (environment, logicalName, token) => await ExplorerTableMetadataReader.ReadAsync(connections.Value, await FindAsync(environment, token), logicalName, token),
            (environment, column, metadataType, token) => ReadAsync(environment,
                column.MetadataPath + "/Microsoft.Dynamics.CRM." + metadataType + "?$select=LogicalName&$expand=OptionSet,GlobalOptionSet",
                DataverseChoiceOptions.ReadAsync, token));
    }

    /// <summary>
    /// Collects each table's LogicalName, skipping entries where it is missing or null. Names
    /// compare case-sensitively.
    /// </summary>
    private static async Task<HashSet<string>> ReadTableNamesAsync(Stream stream, CancellationToken token)
    {
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
        return document.RootElement.GetProperty("value").EnumerateArray()
            .Select(table => table.TryGetProperty("LogicalName", out var name) ? name.GetString() : null)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
    }
}
