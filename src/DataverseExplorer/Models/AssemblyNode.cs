/*
 * A plug-in assembly registered in the environment.
 */
namespace BraneNia.DataverseExplorer.Models
{
    using System;

    internal sealed class AssemblyNode : ExplorerNodeBase
    {
        public Guid AssemblyId { get; set; }
    }
}
