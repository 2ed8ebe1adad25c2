/*
 * Dataverse Web API reads for the active environment: the environment's Web API root (null when none is
 * selected) and one page of a collection query, whose next link the caller follows.
 */
namespace BraneNia.WebApi
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.WebApi.Methods;

    internal interface IWebApiService
    {
        Task<Uri> GetBaseUrlAsync();
        Task<ODataQueryResponse<T>> RetrieveMultipleAsync<T>(string url, CancellationToken cancellationToken);
    }
}
