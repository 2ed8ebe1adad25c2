/*
 * Supplies the context-menu entries for an explorer node (none when the node is not its kind).
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System.Collections.Generic;
    using BraneNia.DataverseExplorer.Models;

    internal interface IExplorerCommandProvider
    {
        IEnumerable<ExplorerMenuItem> GetCommands(ExplorerNodeBase node);
    }
}
