/*
 * Code-behind for the explorer tool window. It turns Ctrl+F into a focus request, reacts to
 * view-model property changes, runs the solution picker popup and builds context menus for tree
 * rows. The picker loads the solution list lazily and caches it until `ResetSolutionList` runs. A
 * version counter lets a load that finished after a reset throw its result away. Picker choices
 * always start with an "All components" entry whose Solution is null, and the search box filters
 * them. A right-clicked row becomes the focus target used when the collection host goes away, and
 * tree expansion and selection are passed to the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using BraneNia.DataverseExplorer.Models;
using BraneNia.DataverseExplorer.Services;
using BraneNia.DataverseExplorer.ViewModels;
using BraneNia.Environments;
using BraneNia.Logging.Compatibility;
using BraneNia.Shell.Controls;
using TreeViewItem = BraneNia.Shell.Controls.TreeViewItem;
using ContextMenu = BraneNia.Shell.Controls.ContextMenu;
using MenuItem = BraneNia.Shell.Controls.MenuItem;

namespace BraneNia.DataverseExplorer.Views;

/// <summary>The Dataverse Explorer tool window: header, search and the workspace host.</summary>
public partial class DataverseExplorerWindowControl : UserControl
{
    /// <summary>
    /// Row that last opened a context menu; focus goes back here after Collection becomes null
    /// while focus was inside this control.
    /// </summary>
    private FrameworkElement _returnFocus;
    /// <summary>
    /// Cached solution list; null means it is not loaded yet or was cleared by a reset, and that is
    /// what lets the next open start a load.
    /// </summary>
    private ExplorerSolution[] _solutions;
    /// <summary>
    /// Set while a load is awaiting, so that reopening the picker does not start a second
    /// concurrent request.
    /// </summary>
    private bool _loadingSolutions;
    private System.Windows.Data.ListCollectionView _solutionChoices;
    /// <summary>
    /// Each reset increments this; a load captures it before awaiting and treats any later
    /// difference as meaning it was superseded.
    /// </summary>
    private int _solutionListVersion;

    /// <summary>Progress and error reporting for the explorer.</summary>
    internal ILogger Logger { get; set; }

    /// <summary>
    /// Extension commands provided for tree nodes.
    /// </summary>
    internal IEnumerable<IExplorerCommandProvider> CommandProviders { get; set; } = Array.Empty<IExplorerCommandProvider>();

    /// <summary>
    /// Operations that can run over the checked Browse nodes.
    /// </summary>
    internal IEnumerable<IExplorerCollectionOperation> CollectionOperations { get; set; } = Array.Empty<IExplorerCollectionOperation>();

    internal event Action FocusSearchRequested;

    public DataverseExplorerWindowControl()
    {
        InitializeComponent();
        // Keeps the popup content as wide as the button that opens it.
        SolutionPickerContent.SetBinding(WidthProperty, new System.Windows.Data.Binding(nameof(ActualWidth)) { Source = SolutionButton });
        Unloaded += (_, _) => SolutionPicker.IsOpen = false;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                FocusSearchRequested?.Invoke();
                e.Handled = true;
            }
        };
        // Unsubscribes the previous model so a detached model can no longer close the picker or
        // move focus, then drops the solutions cached for it.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is DataverseExplorerViewModel oldModel)
            {
                oldModel.PropertyChanged -= WorkspaceChanged;
            }

            if (e.NewValue is DataverseExplorerViewModel model)
            {
                model.PropertyChanged += WorkspaceChanged;
            }
            ResetSolutionList();
        };
    }

    private void WorkspaceChanged(object sender, PropertyChangedEventArgs e)
    {
        // A load starting in the model clears the cached solutions, so the next open of the picker
        // fetches them again.
        if (e.PropertyName == nameof(DataverseExplorerViewModel.IsLoading) &&
            sender is DataverseExplorerViewModel model && model.IsLoading)
        {
            ResetSolutionList();
        }
        // Any property change while solution picking is not allowed closes an open picker,
        // whatever the property name.
        if (sender is DataverseExplorerViewModel solutionModel && !solutionModel.CanPickSolution)
        {
            SolutionPicker.IsOpen = false;
        }

        // Past this point only a change of Collection to null matters.
        if (e.PropertyName != nameof(DataverseExplorerViewModel.Collection) ||
            sender is not DataverseExplorerViewModel { Collection: null })
        {
            return;
        }

        // The collection host is removed while it is focused. Return focus to the
        // tree row that started the collection.
        if (Keyboard.FocusedElement is DependencyObject focus && IsAncestorOf(focus))
        {
            // Deferred to Loaded priority so removal of the collection host and layout finish
            // first; nothing happens if no row was ever right-clicked.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => _returnFocus?.Focus());
        }
    }

    private void ResetSolutionList()
    {
        _solutionListVersion++;
        _solutions = null;
        _loadingSolutions = false;
        SolutionPicker.IsOpen = false;
        _solutionChoices = null;
        SolutionList.ItemsSource = null;
    }

    /// <summary>
    /// Event handlers must return void, so this awaits the toggle without returning a task.
    /// </summary>
    private async void SolutionButton_Click(object sender, RoutedEventArgs e) => await ToggleSolutionPickerAsync();

    internal async System.Threading.Tasks.Task ToggleSolutionPickerAsync()
    {
        if (SolutionPicker.IsOpen)
        {
            SolutionPicker.IsOpen = false;
            return;
        }
        if (DataContext is not DataverseExplorerViewModel viewModel || !viewModel.CanPickSolution)
        {
            return;
        }

        SolutionSearch.Clear();
        // Before the first load, the list holds only "All components" and the status shows loading
        // until `LoadSolutionListAsync` repopulates it.
        SetSolutionStatus(_solutions == null ? "Loading solutions..." : null);
        PopulateSolutionChoices();
        SolutionPicker.IsOpen = true;
        await LoadSolutionListAsync();
    }

    private async System.Threading.Tasks.Task LoadSolutionListAsync()
    {
        // Returns early when solutions are cached or a load is running. After a failure
        // `_solutions` stays null and the flag is cleared, so reopening the picker retries.
        if (DataContext is not DataverseExplorerViewModel viewModel ||
            !viewModel.CanPickSolution || _solutions != null || _loadingSolutions)
        {
            return;
        }

        _loadingSolutions = true;
        var requestVersion = _solutionListVersion;
        try
        {
            var solutions = await viewModel.ListSolutionsAsync(CancellationToken.None);
            // If a reset happened during the await, the result is discarded; for example version 3
            // is captured, a reset makes it 4, and these solutions are not cached.
            if (requestVersion != _solutionListVersion)
            {
                return;
            }
            _solutions = solutions;
            PopulateSolutionChoices();
            UpdateSolutionSearchStatus();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation is ignored above; other failures are logged, but the status text is
            // only set when no reset has superseded this load.
            Logger?.LogError(exception, "Could not load Dataverse solutions.");
            if (requestVersion == _solutionListVersion)
            {
                SetSolutionStatus("Could not load solutions. Reopen the picker to retry.");
            }
        }
        finally
        {
            // A reset already cleared the flag and a newer load may have set it again, so only the
            // load that is still current clears it.
            if (requestVersion == _solutionListVersion)
            {
                _loadingSolutions = false;
            }
        }
    }

    private void PopulateSolutionChoices()
    {
        // Matching uses SolutionId, and a null current solution selects "All components" because
        // both sides are null.
        var selected = (DataContext as DataverseExplorerViewModel)?.Solution;
        var choices = new List<SolutionChoice>
        {
            new("All components", null)
        };
        if (_solutions != null)
        {
            choices.AddRange(_solutions.Select(solution => new SolutionChoice(
                SolutionLabel(solution), solution)));
        }
        // The filter runs again on each `Refresh`, which the search box triggers on every text
        // change.
        _solutionChoices = new System.Windows.Data.ListCollectionView(choices) { Filter = MatchesSolutionQuery };
        SolutionList.ItemsSource = _solutionChoices;
        SolutionList.SelectedItem = choices.FirstOrDefault(choice =>
            choice.Solution?.SolutionId == selected?.SolutionId);
        if (SolutionList.SelectedItem is SolutionChoice selectedChoice)
        {
            SolutionList.ScrollIntoView(selectedChoice);
        }
    }

    private bool MatchesSolutionQuery(object item)
    {
        var query = SolutionSearch.Text.Trim();
        // "All components" always passes the filter, and an empty query matches every caption
        // because IndexOf of an empty string returns 0.
        return item is SolutionChoice choice &&
            (choice.Solution == null ||
                choice.Caption.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private void SolutionSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _solutionChoices?.Refresh();
        UpdateSolutionSearchStatus();
    }

    private void UpdateSolutionSearchStatus()
    {
        if (_solutions != null)
        {
            // A count of 1 means only "All components" survived the filter, so a non-empty query
            // matched no solution.
            SetSolutionStatus(SolutionList.Items.Count == 1 && SolutionSearch.Text.Trim().Length > 0
                ? "No matching solutions."
                : null);
        }
    }

    private async void SolutionList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement maps the clicked element to its list item; clicks on parts such as
        // the scrollbar find no item and apply nothing.
        if (e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(SolutionList, source) is System.Windows.Controls.ListBoxItem { DataContext: SolutionChoice choice })
        {
            await ApplySolutionAsync(choice.Solution);
        }
    }

    private async void SolutionPicker_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down in the search box moves into the list and selects the first real solution, falling
        // back to "All components" when no solution matches.
        if (e.Key == Key.Down && SolutionSearch.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            var firstSolution = SolutionList.Items.Cast<SolutionChoice>().FirstOrDefault(choice => choice.Solution != null) ??
                SolutionList.Items.Cast<SolutionChoice>().FirstOrDefault();
            if (firstSolution != null)
            {
                SolutionList.SelectedItem = firstSolution;
                SolutionList.ScrollIntoView(firstSolution);
                // The container can be missing if it has not been generated yet, so focus goes to
                // the list instead.
                if (SolutionList.ItemContainerGenerator.ContainerFromItem(firstSolution) is System.Windows.Controls.ListBoxItem container)
                {
                    container.Focus();
                }
                else
                {
                    SolutionList.Focus();
                }
            }
            return;
        }
        if (e.Key != Key.Return)
        {
            return;
        }
        e.Handled = true;
        var query = SolutionSearch.Text.Trim();
        // Enter applies the highlighted choice when the list has focus or the query is empty;
        // otherwise the typed text decides.
        if (SolutionList.IsKeyboardFocusWithin || query.Length == 0)
        {
            if (SolutionList.SelectedItem is SolutionChoice selected)
            {
                await ApplySolutionAsync(selected.Solution);
                return;
            }
        }
        // Typing the "All components" caption selects no solution, just like picking that entry.
        if (query.Equals("All components", StringComparison.OrdinalIgnoreCase))
        {
            await ApplySolutionAsync(null);
            return;
        }
        if (_solutions is null || query.Length == 0)
        {
            return;
        }
        // Exactly one match is applied. With no match or several matches the picker stays open and
        // shows why.
        var matching = FindSolutions(_solutions, query);
        if (matching.Length == 1)
        {
            await ApplySolutionAsync(matching[0]);
        }
        else
        {
            SetSolutionStatus(matching.Length == 0 ? "No matching solutions." :
                "Several solutions match. Select one from the list.");
        }
    }

    internal async System.Threading.Tasks.Task ApplySolutionAsync(ExplorerSolution solution)
    {
        // The popup closes before the checks, so it closes even when the view model refuses the
        // change.
        SolutionPicker.IsOpen = false;
        if (DataContext is not DataverseExplorerViewModel viewModel || !viewModel.CanPickSolution)
        {
            return;
        }
        await viewModel.SetSolutionAsync(solution);
    }

    private void SetSolutionStatus(string message)
    {
        SolutionPickerStatus.Text = message ?? string.Empty;
        // A null message hides the status line completely, while an empty string leaves it visible
        // but blank.
        SolutionPickerStatus.Visibility = message == null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// List entry pairing the shown caption with its solution; a null Solution stands for "All
    /// components".
    /// </summary>
    private sealed record SolutionChoice(string Caption, ExplorerSolution Solution);

    /// <summary>
    /// Matches in three steps, each used only when the one before finds nothing: exact label or
    /// unique name (one result), then exact friendly name (possibly several), then substring of
    /// friendly or unique name. For "core" among "Core (core)" and "Core Tools (coretools)", step
    /// one returns only the first.
    /// </summary>
    internal static ExplorerSolution[] FindSolutions(ExplorerSolution[] solutions, string name)
    {
        var exact = solutions.FirstOrDefault(solution =>
            SolutionLabel(solution).Equals(name, StringComparison.OrdinalIgnoreCase) ||
            solution.UniqueName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return new[] { exact };
        }
        var friendlyName = solutions.Where(solution => solution.FriendlyName.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        return friendlyName.Length > 0
            ? friendlyName
            : solutions.Where(solution =>
                solution.FriendlyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                solution.UniqueName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    /// <summary>
    /// Produces captions such as "Sales (sales_ext)", which both the filter and the exact-label
    /// match compare against.
    /// </summary>
    private static string SolutionLabel(ExplorerSolution solution) => $"{solution.FriendlyName} ({solution.UniqueName})";

    private void TreeViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not TreeViewItem { DataContext: ExplorerNodeBase node }) return;

        // Suppress the default menu, allowing it to be fully customized.
        e.Handled = true;

        // Right-clicking a row makes it the site of the next action.
        ((TreeViewItem)sender).IsSelected = true;
        // Remembered so that focus can come back to this row when a collection it starts is
        // closed.
        _returnFocus = (TreeViewItem)sender;

        // Flattens the commands from every provider for this node, in provider order.
        var entries = CommandProviders.SelectMany(provider => provider.GetCommands(node)).ToList();
        if (DataContext is DataverseExplorerViewModel viewModel)
        {
            // Each operation that supports this node adds a command. The command can run only
            // while no collection is active and the node's session token has not been cancelled.
            foreach (var operation in CollectionOperations.Where(operation => operation.SupportsScope(node)))
            {
                entries.Add(new ExplorerMenuItem
                {
                    Header = $"{operation.Title}…",
                    Command = new AsyncRelayCommand(
                        () => viewModel.BeginCollectionAsync(operation, node),
                        () => viewModel.Collection == null && !node.SessionToken.IsCancellationRequested)
                });
            }
        }
        // With no entries, the handled event means no menu at all is shown.
        if (entries.Count == 0)
        {
            return;
        }

        // WPF reports a negative CursorLeft when the menu is opened from the keyboard, so the menu
        // then opens below the row instead of at the mouse.
        var menu = new ContextMenu
        {
            PlacementTarget = (TreeViewItem)sender,
            Placement = e.CursorLeft < 0 ? PlacementMode.Bottom : PlacementMode.MousePoint
        };
        foreach (var entry in entries)
        {
            menu.Items.Add(CreateMenuItem(entry));
        }
        menu.IsOpen = true;
    }

    // Keep disabled commands visible and explainable instead of hiding them.
    private static MenuItem CreateMenuItem(ExplorerMenuItem entry)
    {
        var item = new MenuItem
        {
            Header = entry.Header,
            ToolTip = entry.ToolTip,
            IsEnabled = entry.IsEnabled,
            Command = entry.Command,
            CommandParameter = entry.CommandParameter
        };
        // Tooltips stay visible on disabled items, so the reason a command is unavailable can
        // still be read.
        ToolTipService.SetShowOnDisabled(item, true);
        // Nested entries are built recursively into submenus.
        foreach (var child in entry.Children)
        {
            item.Items.Add(CreateMenuItem(child));
        }
        return item;
    }

    private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
    {
        // OriginalSource is used because Expanded bubbles up; the sender may be an ancestor row
        // rather than the row that expanded.
        if (e.OriginalSource is not TreeViewItem { DataContext: var node }) return;
        if (DataContext is DataverseExplorerViewModel viewModel)
        {
            viewModel.NodeExpandedCommand.Execute(node);
        }
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is DataverseExplorerViewModel viewModel)
        {
            // A selected item that is not an explorer node clears the view model's selected node.
            viewModel.SelectedNode = e.NewValue as ExplorerNodeBase;
        }
    }
}
