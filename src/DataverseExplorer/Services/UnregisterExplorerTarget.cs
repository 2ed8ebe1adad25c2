/*
 * Read-only bundle of an entity reference, its display name and a cancellation token, all set once
 * in the constructor.
 */
using System.Threading;
using System.Windows;
using BraneNia.Logging.Compatibility;
using BraneNia.WebApi;

namespace BraneNia.DataverseExplorer.Services
{
    internal sealed class UnregisterExplorerTarget
    {
        /// <summary>
        /// No argument is checked, so null values are stored as given.
        /// </summary>
        public UnregisterExplorerTarget(EntityReference reference, string displayName, CancellationToken cancellationToken)
        {
            Reference = reference;
            DisplayName = displayName;
            CancellationToken = cancellationToken;
        }

        public EntityReference Reference { get; }
        public string DisplayName { get; }
        public CancellationToken CancellationToken { get; }
    }
}
