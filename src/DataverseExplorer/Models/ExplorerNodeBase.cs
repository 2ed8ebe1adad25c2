/*
 * One node of the Dataverse Explorer tree: its identity, caption, icon, parent and children. A node's
 * children load on demand through LoadChildrenAsync; ReloadAsync and RefreshAsync, set by the view model,
 * reload them (RefreshAsync with the tool window's loading state). SessionToken is the token of the
 * explorer session the node belongs to; a child inherits its parent's.
 */
namespace BraneNia.DataverseExplorer.Models
{
    using System;
    using System.Collections.ObjectModel;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Imaging.Interop;
    using BraneNia.UI;

    internal abstract class ExplorerNodeBase : ViewModelBase
    {
        private CancellationToken? _sessionToken;
        private bool _isExpanded;
        private bool _isVisible = true;

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public ImageMoniker ImageMoniker { get; set; }
        public ExplorerNodeBase Parent { get; set; }
        public ObservableCollection<ExplorerNodeBase> Children { get; } = new();

        /// <summary>Loads the children; null for a leaf. Nodes with a loader show as expandable until loaded.</summary>
        public Func<CancellationToken, Task> LoadChildrenAsync { get; set; }
        public bool ChildrenLoaded { get; set; }
        public Func<Task> ReloadAsync { get; set; }
        public Func<Task> RefreshAsync { get; set; }

        public CancellationToken SessionToken
        {
            get => _sessionToken ?? Parent?.SessionToken ?? CancellationToken.None;
            set => _sessionToken = value;
        }

        public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

        /// <summary>False while a search hides the node.</summary>
        public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
    }
}
