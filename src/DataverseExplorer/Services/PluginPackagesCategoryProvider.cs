/*
 * Supplies the Plugin Packages root category with Order 0, loading its children through the data
 * service with the optional solution filter.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Imaging;
    using BraneNia.DataverseExplorer.Models;

    [Export(typeof(IExplorerCategoryProvider))]
    internal sealed class PluginPackagesCategoryProvider : IExplorerCategoryProvider
    {
        private IExplorerDataService _data;

        [ImportingConstructor]
        public PluginPackagesCategoryProvider(IExplorerDataService data)
        {
            _data = data;
        }

        public int Order => 0;
        /// <summary>
        /// The lambda captures solutionId, so every reload of this root uses the same filter; the
        /// id "Packages" also becomes the artifact category that the OpenAPI operation checks.
        /// </summary>
        public CategoryNode CreateRoot(Guid? solutionId) =>
            ExplorerCategory.Create(
                "Packages",
                "Plugin Packages",
                KnownMonikers.NuGet,
                async token => await _data.LoadPackagesAsync(token, solutionId));
    }
}
