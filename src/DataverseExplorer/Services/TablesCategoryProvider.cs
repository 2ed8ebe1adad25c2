/*
 * Supplies the Tables root category with Order 20, higher than the packages (0) and assemblies
 * (10) providers, loading tables through the data service.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Imaging;
    using BraneNia.DataverseExplorer.Models;

    [Export(typeof(IExplorerCategoryProvider))]
    internal sealed class TablesCategoryProvider
        : IExplorerCategoryProvider
    {
        private IExplorerDataService _data;

        [ImportingConstructor]
        public TablesCategoryProvider(IExplorerDataService data)
        {
            _data = data;
        }

        public int Order => 20;
        /// <summary>
        /// solutionId is captured by the lambda, so each reload of this root uses the same filter.
        /// </summary>
        public CategoryNode CreateRoot(Guid? solutionId) =>
            ExplorerCategory.Create(
                "Tables",
                "Tables",
                KnownMonikers.Table,
                async token => await _data.LoadTablesAsync(token, solutionId));
    }
}
