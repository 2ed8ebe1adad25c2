/*
 * Lists the custom APIs in an environment that fall under a chosen explorer scope and turns a
 * selection of them into one generated OpenAPI document. LoadAsync resolves the environment root
 * and pages through a single query that expands each API's plugin type and assembly.
 * SelectCandidates then filters those rows by scope and maps them to candidates. Each candidate's
 * Target holds a CustomApiOpenApiTarget, which GenerateAsync casts back and hands to the
 * generator. Both execute entry points share GenerateAsync and differ only in how the resulting
 * document is opened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BraneNia.CodeGen.CustomApi;
using BraneNia.DataverseExplorer.Models;
using BraneNia.WebApi;
using BraneNia.WebApi.Methods;

namespace BraneNia.DataverseExplorer.Services
{
    [Export(typeof(IExplorerCollectionOperation))]
    internal sealed class CustomApiOpenApiCollectionOperation : IExplorerCollectionDocumentationOperation, IExplorerCollectionOperation
    {
        private IWebApiService _webApi;
        private ICustomApiOpenApiGenerator _generator;

        [ImportingConstructor]
        public CustomApiOpenApiCollectionOperation(
            IWebApiService webApi,
            ICustomApiOpenApiGenerator generator)
        {
            _webApi = webApi;
            _generator = generator;
        }

        public string Title => "Generate OpenAPI specification";
        public string ActionLabel => "Generate";
        /// <summary>
        /// The property pattern binds only to CategoryNode: any assembly or package node is
        /// accepted, but a category node must be Assemblies or Packages.
        /// </summary>
        public bool SupportsScope(ExplorerNodeBase scope) => scope is AssemblyNode or PackageNode or CategoryNode
        {
            ArtifactCategory: "Assemblies" or "Packages"
        };

        public async Task<IReadOnlyList<ExplorerCollectionCandidate>> LoadAsync(
            ExplorerNodeBase scope,
            Uri environment,
            CancellationToken token)
        {
            Uri root = await CustomApiEnvironment.RequireAsync(_webApi, environment, token);
            // The expansion fetches typename, the assembly id, its name and its package lookup in
            // one request, and SelectCandidates relies on each of these fields for matching and
            // naming.
            const string query = "customapis?$select=customapiid,displayname,uniquename,modifiedon" +
                                 "&$orderby=uniquename" +
                                 "&$expand=PluginTypeId($select=typename;" +
                                 "$expand=pluginassemblyid($select=pluginassemblyid,name,_packageid_value))";

            List<JObject> rows = [];
            string? url = new Uri(root, query).AbsoluteUri;
            // NextLink is followed until the server returns none, so every page is collected
            // before filtering and scope matching happens entirely on the client; cancellation is
            // checked after each page.
            while (url is not null)
            {
                ODataQueryResponse<JObject> page = await _webApi.RetrieveMultipleAsync<JObject>(url: url, cancellationToken: token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                rows.AddRange(page.Value);
                url = page.NextLink;
            }

            return SelectCandidates(rows, scope);
        }

        internal static IReadOnlyList<ExplorerCollectionCandidate> SelectCandidates(
            IEnumerable<JObject> rows,
            ExplorerNodeBase scope)
        {
            List<ExplorerCollectionCandidate> result = [];
            foreach (JObject row in rows)
            {
                // A row whose API has no expanded plugin type or assembly is skipped silently
                // rather than being treated as incomplete.
                JObject? type = row["PluginTypeId"] as JObject;
                JObject? assembly = type?["pluginassemblyid"] as JObject;
                if (assembly is null)
                {
                    continue;
                }

                Guid assemblyId = (Guid?)assembly["pluginassemblyid"] ?? Guid.Empty;
                Guid? packageId = (Guid?)assembly["_packageid_value"];
                // Example: under the Assemblies category, an API whose assembly has no package
                // lookup matches, while one with a package id matches only under Packages; an
                // assembly node compares ids, and a missing assembly id has already become
                // Guid.Empty.
                bool matches = scope switch
                {
                    AssemblyNode node => node.AssemblyId == assemblyId,
                    PackageNode node => node.PackageId == packageId,
                    CategoryNode { ArtifactCategory: "Assemblies" } => packageId is null,
                    CategoryNode { ArtifactCategory: "Packages" } => packageId is not null,
                    _ => false
                };
                if (!matches)
                {
                    continue;
                }

                Guid apiId = (Guid?)row["customapiid"] ?? Guid.Empty;
                string uniqueName = (string?)row["uniquename"] ?? string.Empty;
                // Validation runs only after the scope match, so an incomplete row outside the
                // scope is ignored, while one inside it aborts the whole load instead of being
                // skipped.
                if (apiId == Guid.Empty || assemblyId == Guid.Empty || string.IsNullOrWhiteSpace(uniqueName))
                {
                    throw new InvalidOperationException("Custom API candidate metadata is incomplete.");
                }

                // The group falls back to the assembly id text and the display name falls back to
                // the unique name; the candidate Id is the API id and the GroupId is the assembly
                // id.
                string groupName = (string?)assembly["name"] ?? assemblyId.ToString();
                result.Add(new ExplorerCollectionCandidate(
                    apiId.ToString(),
                    (string?)row["displayname"] ?? uniqueName,
                    uniqueName,
                    assemblyId.ToString(),
                    groupName,
                    new CustomApiOpenApiTarget(
                        apiId,
                        (string?)type?["typename"],
                        groupName,
                        uniqueName),
                    (DateTimeOffset?)row["modifiedon"]));
            }

            return result;
        }

        public Task ExecuteAsync(
            IReadOnlyList<ExplorerCollectionCandidate> selection,
            Uri environment,
            CancellationToken token) => GenerateAsync(selection, environment, false, token);

        public Task ExecuteWithDocumentationAsync(
            IReadOnlyList<ExplorerCollectionCandidate> selection,
            Uri environment,
            CancellationToken token) => GenerateAsync(selection, environment, true, token);

        private async Task GenerateAsync(
            IReadOnlyList<ExplorerCollectionCandidate> selection,
            Uri environment,
            bool documentation,
            CancellationToken token)
        {
            // The cast requires every selected candidate to have come from SelectCandidates; any
            // other Target type throws InvalidCastException.
            var targets = selection.Select(candidate => (CustomApiOpenApiTarget)candidate.Target).ToArray();
            GeneratedClient document = await _generator.GenerateManyAsync(targets, environment, token);
            // Checked after generation so that no document is opened once cancellation has been
            // requested.
            token.ThrowIfCancellationRequested();
            if (documentation)
            {
                await GeneratedExplorerDocument.OpenWithDocumentationAsync(document, token);
            }
            else
            {
                await GeneratedExplorerDocument.OpenAsync(document, "OpenAPI specification", token);
            }
        }
    }
}
