/*
 * Reads table children, table lists and solutions for whichever environment is active when each
 * call is made, forwarding every request to the transport. Each public method first resolves the
 * active environment and then passes it, with the caller's arguments and token, to the matching
 * transport method. Nothing is cached between calls, so switching environments takes effect on the
 * next read. Both dependencies are supplied by MEF through the importing constructor. It is also the
 * IWebApiService of the custom API generation: the active environment's Web API root, and one page of a
 * query read through the same transport.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.ComponentModel.Composition;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.Environments;
    using BraneNia.WebApi;
    using BraneNia.WebApi.Methods;
    using Newtonsoft.Json.Linq;

    [Export(typeof(IExplorerTableMetadataClient))]
    [Export(typeof(IWebApiService))]
    internal sealed class ExplorerTableMetadataClient : IExplorerTableMetadataClient, IWebApiService
    {
        private IEnvironmentProvider _environments;
        private CliWebApiTransport _transport;

        [ImportingConstructor]
        public ExplorerTableMetadataClient(
            IEnvironmentProvider environments,
            CliWebApiTransport transport)
        {
            _environments = environments;
            _transport = transport;
        }

        public async Task<ExplorerTableChildren> ReadChildrenAsync(string logicalName, CancellationToken cancellationToken)
        {
            DataverseEnvironment environment = await GetEnvironmentAsync().ConfigureAwait(false);
            return await _transport.ReadTableChildrenAsync(environment, logicalName, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null solutionId is the default and is forwarded unchanged; any filtering by solution
        /// is done by the transport.
        /// </summary>
        public async Task<ExplorerTable[]> ListAsync(string logicalName, CancellationToken cancellationToken, Guid? solutionId = null)
        {
            DataverseEnvironment environment = await GetEnvironmentAsync().ConfigureAwait(false);
            return await _transport.ListTablesAsync(environment, logicalName, cancellationToken, solutionId).ConfigureAwait(false);
        }

        public async Task<ExplorerSolution[]> ListSolutionsAsync(CancellationToken cancellationToken)
        {
            DataverseEnvironment environment = await GetEnvironmentAsync().ConfigureAwait(false);
            return await _transport.ListSolutionsAsync(environment, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Uri> GetBaseUrlAsync() =>
            (await _environments.GetActiveEnvironmentAsync(false).ConfigureAwait(false))?.BaseServiceUrl;

        public async Task<ODataQueryResponse<T>> RetrieveMultipleAsync<T>(string url, CancellationToken cancellationToken)
        {
            DataverseEnvironment environment = await GetEnvironmentAsync().ConfigureAwait(false);
            JObject page = await _transport.GetAsync(environment, url, cancellationToken).ConfigureAwait(false);
            return new ODataQueryResponse<T>(page["value"]?.ToObject<T[]>() ?? new T[0], (string)page["@odata.nextLink"]);
        }

        /// <summary>
        /// Every public read goes through here, so a missing active environment raises
        /// InvalidOperationException before any transport call is made.
        /// </summary>
        private async Task<DataverseEnvironment> GetEnvironmentAsync()
        {
            return await _environments.GetActiveEnvironmentAsync(false).ConfigureAwait(false) ??
                throw new InvalidOperationException("No environment selected.");
        }
    }
}
