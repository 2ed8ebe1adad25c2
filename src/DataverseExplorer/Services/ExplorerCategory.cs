/*
 * Builds a root category node whose children are loaded on demand by a caller-supplied delegate.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Imaging.Interop;
    using BraneNia.DataverseExplorer.Models;

    internal static class ExplorerCategory
    {
        public static CategoryNode Create(
            string id,
            string name,
            ImageMoniker icon,
            Func<CancellationToken, Task<System.Collections.Generic.IEnumerable<ExplorerNodeBase>>> load)
        {
            var root = new CategoryNode
            {
                Id = id,
                DisplayName = name,
                ImageMoniker = icon
            };
            // The artifact category is set to the id, and other code matches it against values
            // such as "Assemblies" and "Packages".
            root.SetArtifactCategory(id);
            // Children are replaced only after the load finishes and cancellation is checked, so a
            // cancelled or failed load leaves the earlier children in place; each new node is
            // parented to the root before it is added.
            root.LoadChildrenAsync = async token =>
            {
                var nodes = await load(token);
                token.ThrowIfCancellationRequested();
                root.Children.Clear();
                foreach (var node in nodes)
                {
                    node.Parent = root;
                    root.Children.Add(node);
                }
            };
            return root;
        }
    }
}
