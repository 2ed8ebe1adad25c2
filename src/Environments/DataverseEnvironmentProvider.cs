/*
 * The environments the extension works with are the back end's saved profiles: this provider reads
 * the profile catalog through `branenia backend serve`, hands out its current profile as the active
 * environment, and saves a new current profile back. EnvironmentChanged tells the language clients
 * and editors when the active environment changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BraneNia.Environments
{
    [Export(typeof(IEnvironmentProvider))]
    [Export(typeof(IEnvironmentSelection))]
    [Export]
    internal sealed class DataverseEnvironmentProvider : IEnvironmentProvider, IEnvironmentSelection
    {
        private readonly BackendServeConnection backend;

        [ImportingConstructor]
        public DataverseEnvironmentProvider(BackendServeConnection backend) => this.backend = backend;

        /// <summary>Raised with the new active environment (null when none is selected).</summary>
        public static event Action<DataverseEnvironment> EnvironmentChanged;

        public async Task<IList<DataverseEnvironment>> GetAvailableEnvironmentsAsync()
        {
            var catalog = await ReadCatalogAsync().ConfigureAwait(false);
            return Profiles(catalog).Select(ToEnvironment).ToList();
        }

        public async Task<DataverseEnvironment> GetActiveEnvironmentAsync(bool allowInteraction)
        {
            var catalog = await ReadCatalogAsync().ConfigureAwait(false);
            var current = (string)catalog["current"];
            return Profiles(catalog).Where(profile => (string)profile["name"] == current).Select(ToEnvironment).FirstOrDefault();
        }

        public Task<DataverseEnvironment> GetSelectedEnvironmentAsync() => GetActiveEnvironmentAsync(false);

        public async Task SetActiveEnvironmentAsync(DataverseEnvironment environment, bool allowInteraction)
        {
            var catalog = await ReadCatalogAsync().ConfigureAwait(false);
            await backend.SendAsync(new JObject
            {
                ["operation"] = "save",
                ["revision"] = catalog["revision"],
                ["profiles"] = catalog["profiles"] ?? new JArray(),
                ["current"] = environment?.Name,
            }, CancellationToken.None).ConfigureAwait(false);
            EnvironmentChanged?.Invoke(environment);
        }


        private async Task<JObject> ReadCatalogAsync()
        {
            var answer = await backend.SendAsync(new JObject { ["operation"] = "catalog" }, CancellationToken.None).ConfigureAwait(false);
            return answer["catalog"] as JObject ?? new JObject();
        }

        private static IEnumerable<JObject> Profiles(JObject catalog) => (catalog["profiles"] as JArray ?? new JArray()).OfType<JObject>();

        private static DataverseEnvironment ToEnvironment(JObject profile) =>
            new DataverseEnvironment { Name = (string)profile["name"], Url = (string)profile["organizationUrl"] };
    }
}
