/*
 * Reads tables, one table's children and the solutions of the active environment.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.Environments;

    internal interface IExplorerTableMetadataClient
    {
        Task<ExplorerTableChildren> ReadChildrenAsync(string logicalName, CancellationToken cancellationToken);
        Task<ExplorerTable[]> ListAsync(string logicalName, CancellationToken cancellationToken, Guid? solutionId = null);
        Task<ExplorerSolution[]> ListSolutionsAsync(CancellationToken cancellationToken);
    }
}
