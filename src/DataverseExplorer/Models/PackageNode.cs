/*
 * A plug-in package registered in the environment; its children are its assemblies.
 */
namespace BraneNia.DataverseExplorer.Models
{
    using System;

    internal sealed class PackageNode : ExplorerNodeBase
    {
        public Guid? PackageId { get; set; }
    }
}
