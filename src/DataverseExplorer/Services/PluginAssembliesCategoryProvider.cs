/*
 * Supplies the Plugin Assemblies root category with Order 10, loading assemblies through the data
 * service with the optional solution filter.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Imaging;
    using BraneNia.DataverseExplorer.Models;

    [Export(typeof(IExplorerCategoryProvider))]
    internal sealed class PluginAssembliesCategoryProvider
        : IExplorerCategoryProvider
    {
        private IExplorerDataService _data;

        [ImportingConstructor]
        public PluginAssembliesCategoryProvider(IExplorerDataService data)
        {
            _data = data;
        }

        public int Order => 10;
        /// <summary>
        /// The id "Assemblies" becomes the artifact category that the refresh provider and the
        /// OpenAPI operation match; solutionId is captured and reused on every reload.
        /// </summary>
        public CategoryNode CreateRoot(Guid? solutionId) =>
            ExplorerCategory.Create(
                "Assemblies",
                "Plugin Assemblies",
                KnownMonikers.Assembly,
                async token => await _data.LoadAssembliesAsync(token, solutionId: solutionId));
    }
}
