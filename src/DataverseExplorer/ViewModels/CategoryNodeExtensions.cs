/*
 * Sets a category node's artifact category and hands back that same node, so the call can be
 * chained.
 */
using BraneNia.DataverseExplorer.Models;

namespace BraneNia.DataverseExplorer.ViewModels
{
    static class CategoryNodeExtensions
    {
        public static CategoryNode WithCategory(this CategoryNode node, string category)
        {
            node.SetArtifactCategory(category);
            return node;
        }
    }
}
