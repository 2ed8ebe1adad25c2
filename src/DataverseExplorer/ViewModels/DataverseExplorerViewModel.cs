/*
 * The Dataverse Explorer tool window's view model. LoadAsync starts a new explorer session: it cancels
 * the old one and asks each category provider (in ascending Order) for its root, filtered by the chosen
 * solution. A node's children load when it is first expanded (a "Loading…" placeholder makes it
 * expandable until then); Refresh reloads them. ApplySearchAsync filters the loaded tree, or the open
 * collection dialog's items when one is open. BeginCollectionAsync opens the dialog of a collection
 * operation for a node, on the active environment. EditEnvironmentsCommand opens the environment editor.
 */
namespace BraneNia.DataverseExplorer.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CommunityToolkit.Mvvm.Input;
    using BraneNia.DataverseExplorer.Models;
    using BraneNia.DataverseExplorer.Services;
    using BraneNia.Environments;
    using BraneNia.Logging.Compatibility;
    using BraneNia.UI;

    internal sealed class DataverseExplorerViewModel : ViewModelBase
    {
        private readonly IReadOnlyList<IExplorerCategoryProvider> _providers;
        private readonly IExplorerTableMetadataClient _tables;
        private readonly IEnvironmentProvider _environments;
        private readonly ILogger _logger;
        private CancellationTokenSource _session = new();
        private bool _isLoading;
        private string _status = string.Empty;
        private ExplorerSolution _solution;
        private ExplorerCollectionSession _collection;

        public DataverseExplorerViewModel(IEnumerable<IExplorerCategoryProvider> providers, IExplorerTableMetadataClient tables, IEnvironmentProvider environments, ILogger logger, IEnvironmentEditor editor)
        {
            _providers = providers.OrderBy(provider => provider.Order).ToList();
            _tables = tables;
            _environments = environments;
            _logger = logger;
            NodeExpandedCommand = new RelayCommand<object>(item => _ = ExpandAsync(item as ExplorerNodeBase));
            RefreshCommand = new AsyncRelayCommand(LoadAsync);
            EditEnvironmentsCommand = new AsyncRelayCommand(async () =>
            {
                try { await editor.EditEnvironmentsAsync(); }
                catch (Exception exception) { Status = "Could not edit the environments. " + exception.Message; }
            });
            // A save with an active entry makes it current again, and that change reloads the tool window; a save without one
            // leaves no active environment, and the tool window reloads here.
            editor.EnvironmentsChanged += async (_, _) =>
            {
                try
                {
                    if (await _environments.GetActiveEnvironmentAsync(false).ConfigureAwait(true) is null)
                        await LoadAsync().ConfigureAwait(true);
                }
                catch (Exception exception) { Status = "Could not load the explorer. " + exception.Message; }
            };
        }

        public ObservableCollection<ExplorerNodeBase> Roots { get; } = new();
        public RelayCommand<object> NodeExpandedCommand { get; }
        public AsyncRelayCommand RefreshCommand { get; }
        public AsyncRelayCommand EditEnvironmentsCommand { get; }
        public ExplorerNodeBase SelectedNode { get; set; }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (SetProperty(ref _isLoading, value))
                    OnPropertyChanged(nameof(CanPickSolution));
            }
        }

        public bool CanPickSolution => !IsLoading && Collection is null;
        public string Status { get => _status; private set => SetProperty(ref _status, value); }
        public ExplorerSolution Solution => _solution;
        public string SolutionCaption => _solution is null ? "All components" : _solution.FriendlyName + " (" + _solution.UniqueName + ")";

        public ExplorerCollectionSession Collection
        {
            get => _collection;
            private set
            {
                if (SetProperty(ref _collection, value))
                    OnPropertyChanged(nameof(CanPickSolution));
            }
        }

        /// <summary>Starts a new session: the old session's nodes are cancelled and the roots are built again.</summary>
        public async Task LoadAsync()
        {
            _session.Cancel();
            _session = new CancellationTokenSource();
            var token = _session.Token;
            IsLoading = true;
            try
            {
                Roots.Clear();
                var environment = await _environments.GetActiveEnvironmentAsync(false).ConfigureAwait(true);
                if (token.IsCancellationRequested)
                    return;
                Status = environment is null ? "No environment selected." : environment.Name + " · " + SolutionCaption;
                if (environment is null)
                    return;
                foreach (var provider in _providers)
                {
                    var root = provider.CreateRoot(_solution?.SolutionId);
                    root.SessionToken = token;
                    Prepare(root);
                    Roots.Add(root);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not load the Dataverse Explorer.");
                Status = "Could not load the explorer. " + exception.Message;
            }
            finally
            {
                if (!token.IsCancellationRequested)
                    IsLoading = false;
            }
        }

        public Task<ExplorerSolution[]> ListSolutionsAsync() => _tables.ListSolutionsAsync(_session.Token);

        public async Task SetSolutionAsync(ExplorerSolution solution)
        {
            _solution = solution;
            OnPropertyChanged(nameof(Solution));
            OnPropertyChanged(nameof(SolutionCaption));
            await LoadAsync().ConfigureAwait(true);
        }

        /// <summary>Gives a node with a children loader its reload commands and, until it is loaded, a placeholder child.</summary>
        private void Prepare(ExplorerNodeBase node)
        {
            if (node.LoadChildrenAsync is null || node.ChildrenLoaded)
            {
                foreach (var child in node.Children)
                    Prepare(child);
                return;
            }
            node.ReloadAsync = () => LoadChildrenAsync(node);
            node.RefreshAsync = async () =>
            {
                IsLoading = true;
                try { await LoadChildrenAsync(node).ConfigureAwait(true); }
                finally { IsLoading = false; }
            };
            if (node.Children.Count == 0)
                node.Children.Add(new CategoryNode { DisplayName = "Loading…", Parent = node });
        }

        private async Task ExpandAsync(ExplorerNodeBase node)
        {
            if (node is null || node.ChildrenLoaded || node.LoadChildrenAsync is null)
                return;
            await LoadChildrenAsync(node).ConfigureAwait(true);
        }

        private async Task LoadChildrenAsync(ExplorerNodeBase node)
        {
            var token = node.SessionToken;
            node.ChildrenLoaded = true;
            try
            {
                await node.LoadChildrenAsync(token).ConfigureAwait(true);
                foreach (var child in node.Children)
                    Prepare(child);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                node.ChildrenLoaded = false;
                _logger.LogError(exception, "Could not load " + node.DisplayName + ".");
                Status = "Could not load " + node.DisplayName + ". " + exception.Message;
            }
        }

        /// <summary>
        /// Filters the open collection dialog (with "updated:2h" and the like) or else the loaded tree: a node
        /// stays visible when its name or a descendant's matches, and the ancestors of matches expand.
        /// Returns the number of matches.
        /// </summary>
        public Task<uint> ApplySearchAsync(string text, bool matchCase)
        {
            if (Collection is { } collection)
            {
                var (query, updatedWithin) = ExplorerSearch.Parse(text);
                return Task.FromResult(collection.ApplySearch(query, matchCase, updatedWithin));
            }
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            uint matches = 0;
            bool Filter(ExplorerNodeBase node)
            {
                var visible = text.Length == 0 || (node.DisplayName ?? string.Empty).IndexOf(text, comparison) >= 0;
                if (visible && text.Length > 0)
                    matches++;
                var childVisible = false;
                foreach (var child in node.Children)
                    childVisible |= Filter(child);
                if (childVisible && text.Length > 0)
                    node.IsExpanded = true;
                node.IsVisible = visible || childVisible;
                return node.IsVisible;
            }
            foreach (var root in Roots)
                Filter(root);
            return Task.FromResult(matches);
        }

        public async Task BeginCollectionAsync(IExplorerCollectionOperation operation, ExplorerNodeBase node)
        {
            DataverseEnvironment environment;
            try { environment = await _environments.GetActiveEnvironmentAsync(false).ConfigureAwait(true); }
            catch (Exception exception)
            {
                Status = "Could not read the environment. " + exception.Message;
                return;
            }
            if (environment?.BaseServiceUrl is not { } url)
            {
                Status = "Select a Dataverse environment first.";
                return;
            }
            ExplorerCollectionSession session = null;
            session = new ExplorerCollectionSession(operation, node, url, _logger, () =>
            {
                session.Dispose();
                if (ReferenceEquals(Collection, session))
                    Collection = null;
            });
            Collection = session;
            await session.LoadAsync().ConfigureAwait(true);
        }
    }
}
