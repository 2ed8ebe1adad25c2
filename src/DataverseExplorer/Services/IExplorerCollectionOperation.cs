/*
 * An operation over a chosen set of items under an explorer node: LoadAsync lists the candidates in the
 * scope for the environment, ExecuteAsync runs the operation on the selection.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.DataverseExplorer.Models;

    internal interface IExplorerCollectionOperation
    {
        string Title { get; }
        string ActionLabel { get; }
        bool SupportsScope(ExplorerNodeBase scope);
        Task<IReadOnlyList<ExplorerCollectionCandidate>> LoadAsync(ExplorerNodeBase scope, Uri environment, CancellationToken token);
        Task ExecuteAsync(IReadOnlyList<ExplorerCollectionCandidate> selection, Uri environment, CancellationToken token);
    }

    /// <summary>A collection operation that can also produce documentation with its result.</summary>
    internal interface IExplorerCollectionDocumentationOperation
    {
        Task ExecuteWithDocumentationAsync(IReadOnlyList<ExplorerCollectionCandidate> selection, Uri environment, CancellationToken token);
    }
}
