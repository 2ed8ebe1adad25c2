/*
 * Offers a single Refresh menu entry for certain explorer nodes, and only when the node has both
 * refresh and reload delegates.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using CommunityToolkit.Mvvm.Input;
    using BraneNia.DataverseExplorer.Models;

    [Export(typeof(IExplorerCommandProvider))]
    internal sealed class RefreshExplorerCommandProvider : IExplorerCommandProvider
    {
        public IEnumerable<ExplorerMenuItem> GetCommands(ExplorerNodeBase node)
        {
            if (node.RefreshAsync is null || node.ReloadAsync is null) yield break;
            // Qualifying nodes are top-level categories, packages, tables, and assemblies whose
            // parent is the Assemblies category; an assembly under any other parent gets no entry.
            bool hasCommands =
                node is CategoryNode { Parent: null } or PackageNode or TableNode or AssemblyNode
                    { Parent: CategoryNode { ArtifactCategory: "Assemblies" } };
            if (!hasCommands) yield break;
            // CanExecute reads the session token each time it is queried, so the command becomes
            // disabled once the node's session is cancelled.
            yield return new ExplorerMenuItem
            {
                Header = "Refresh",
                Command = new AsyncRelayCommand(node.RefreshAsync, () => !node.SessionToken.IsCancellationRequested)
            };
        }
    }
}
