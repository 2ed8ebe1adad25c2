/*
 * The Dataverse Explorer tool window. On creation it takes the explorer's MEF parts from the component
 * model (category, command and collection-operation providers, the table metadata client, the environment
 * provider, the environment editor and a logger), builds the view model and its control, loads the tree, and loads it again
 * whenever the active environment changes. Its search box filters the tree (or the open collection
 * dialog); "Match case" is its one option; Ctrl+F in the control moves to it.
 */
namespace BraneNia.DataverseExplorer.Views
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using BraneNia.DataverseExplorer.Services;
    using BraneNia.DataverseExplorer.ViewModels;
    using BraneNia.Environments;
    using BraneNia.Logging.Compatibility;
    using BraneNia.UI;
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.PlatformUI;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    [Guid("5b0c7e3a-9d2f-4c61-8a4e-2f7d1c9b6e35")]
    public sealed class DataverseExplorerToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Its Value is read at the start of each search and clear, so toggling it takes effect on
        /// the next query.
        /// </summary>
        private readonly WindowSearchBooleanOption _matchCase = new WindowSearchBooleanOption("Match case", "Match the case of the search text", false);
        private DataverseExplorerViewModel _viewModel;
        private DataverseExplorerWindowControl _control;

        public DataverseExplorerToolWindow() : base(null)
        {
            Caption = "Dataverse Explorer";
        }

        /// <summary>
        /// The parts are resolved from the MEF component model here. The same logger instance is
        /// handed to both the view model and the control.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            var components = (IComponentModel)GetService(typeof(SComponentModel));
            var logger = components.GetService<ILogger<DataverseExplorerToolWindow>>();
            _viewModel = new DataverseExplorerViewModel(
                components.GetExtensions<IExplorerCategoryProvider>(),
                components.GetService<IExplorerTableMetadataClient>(),
                components.GetService<IEnvironmentProvider>(),
                logger,
                components.GetService<IEnvironmentEditor>());
            _control = new DataverseExplorerWindowControl
            {
                DataContext = _viewModel,
                Logger = logger,
                CommandProviders = components.GetExtensions<IExplorerCommandProvider>().ToList(),
                CollectionOperations = components.GetExtensions<IExplorerCollectionOperation>().ToList(),
            };
            // The control raises this for Ctrl+F; when the shell has not created a search host
            // yet, the null check turns the request into a no-op.
            _control.FocusSearchRequested += () => SearchHost?.Activate();
            Content = _control;
            // The event is static, so this subscription keeps the pane reachable until Dispose
            // removes it.
            DataverseEnvironmentProvider.EnvironmentChanged += OnEnvironmentChanged;
            Reload();
        }

        private void OnEnvironmentChanged(DataverseEnvironment environment) => Reload();

        /// <summary>
        /// The provider raises EnvironmentChanged after ConfigureAwait(false) awaits, so it can
        /// arrive off the UI thread; the switch matters because LoadAsync rebuilds Roots, a bound
        /// ObservableCollection. Overlapping reloads are allowed, because each LoadAsync cancels
        /// the previous session.
        /// </summary>
        private void Reload() => ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            await _viewModel.LoadAsync();
        }).FileAndForget("BraneNia/DataverseExplorer/Load");

        public override bool SearchEnabled => true;

        /// <summary>
        /// A fresh enumerator is built on each read, but it always wraps the same option instance,
        /// so the option's state is kept.
        /// </summary>
        public override IVsEnumWindowSearchOptions SearchOptionsEnum => new WindowSearchOptionEnumerator(new IVsWindowSearchOption[] { _matchCase });

        /// <summary>
        /// Each query from the shell gets its own task.
        /// </summary>
        public override IVsSearchTask CreateSearch(uint dwCookie, IVsSearchQuery pSearchQuery, IVsSearchCallback pSearchCallback) =>
            new SearchTask(this, dwCookie, pSearchQuery, pSearchCallback);

        /// <summary>
        /// Resets the control's filter using the current match-case setting, on the main thread.
        /// </summary>
        public override void ClearSearch() => ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            await _control.ClearBrowseSearchAsync(_matchCase.Value);
        }).FileAndForget("BraneNia/DataverseExplorer/ClearSearch");

        /// <summary>
        /// Unhooking here ends the reference held by the static event.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            DataverseEnvironmentProvider.EnvironmentChanged -= OnEnvironmentChanged;
            base.Dispose(disposing);
        }

        private sealed class SearchTask : VsSearchTask
        {
            private readonly DataverseExplorerToolWindow _window;

            public SearchTask(DataverseExplorerToolWindow window, uint cookie, IVsSearchQuery query, IVsSearchCallback callback)
                : base(cookie, query, callback) => _window = window;

            protected override void OnStartSearch()
            {
                // Run blocks the search thread until the main-thread work ends, so SearchResults
                // holds this query's match count before base.OnStartSearch reports completion.
                SearchResults = ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    var text = SearchQuery.SearchString ?? string.Empty;
                    var matchCase = _window._matchCase.Value;
                    // Empty text goes through the control's clear path instead of filtering. For
                    // example, "acc" without Match case matches "Account", because the comparison
                    // is OrdinalIgnoreCase.
                    return text.Length == 0
                        ? await _window._control.ClearBrowseSearchAsync(matchCase)
                        : await _window._viewModel.ApplySearchAsync(text, matchCase);
                });
                base.OnStartSearch();
            }
        }
    }
}
