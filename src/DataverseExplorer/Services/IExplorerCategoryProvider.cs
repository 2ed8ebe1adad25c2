/*
 * Supplies one root category of the explorer tree; roots are shown in ascending Order. A root built for
 * a solution id lists only that solution's components.
 */
namespace BraneNia.DataverseExplorer.Services
{
    using System;
    using BraneNia.DataverseExplorer.Models;

    internal interface IExplorerCategoryProvider
    {
        int Order { get; }
        CategoryNode CreateRoot(Guid? solutionId);
    }
}
