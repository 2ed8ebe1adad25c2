/*
 * Loads the children of the explorer's root categories for the active environment, optionally limited
 * to one solution's components.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.DataverseExplorer.Models;

    internal interface IExplorerDataService
    {
        Task<IEnumerable<ExplorerNodeBase>> LoadTablesAsync(CancellationToken cancellationToken, Guid? solutionId = null);
        Task<IEnumerable<ExplorerNodeBase>> LoadAssembliesAsync(CancellationToken cancellationToken, Guid? solutionId = null);
        Task<IEnumerable<ExplorerNodeBase>> LoadPackagesAsync(CancellationToken cancellationToken, Guid? solutionId = null);
    }
}
