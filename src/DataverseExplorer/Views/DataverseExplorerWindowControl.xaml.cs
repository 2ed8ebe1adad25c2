/*
 * Runs the explorer tool window's interactions. It turns a press-and-move on table, column,
 * relationship or key headers into a copy drag that carries OData and FetchXml data. It builds
 * context menus from the command providers plus the collection operations that apply to a node. It
 * runs a searchable solution popup whose list loads lazily and is thrown away whenever the view
 * model changes or starts loading. After a tree search is cleared, it reselects the previous node
 * by walking virtualized containers. `_browseDrag` links press, move and release;
 * `_solutionListVersion` invalidates loads still in flight; `_restoringBrowseSelection` stops
 * selection from reaching the view model mid-walk.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using BraneNia.DataverseExplorer.Models;
using BraneNia.DataverseExplorer.Services;
using BraneNia.DataverseExplorer.ViewModels;
using BraneNia.Environments;
using BraneNia.FetchXml;
using BraneNia.Logging.Compatibility;
using BraneNia.OData;

namespace BraneNia.DataverseExplorer.Views
{
	/// <summary>
	/// Interaction logic for DataverseExplorerWindowControl.xaml
	/// </summary>
	public partial class DataverseExplorerWindowControl : UserControl
	{
		/// <summary>
		/// Set to the container whose context menu last opened; focus goes back to it when the view
		/// model's Collection returns to null.
		/// </summary>
		private FrameworkElement _returnFocus;
		/// <summary>
		/// Null means not loaded yet, which is also how `LoadSolutionListAsync` knows to fetch.
		/// </summary>
		private ExplorerSolution[] _solutions;
		private bool _loadingSolutions;
		private ListCollectionView _solutionChoices;
		/// <summary>
		/// Every reset increments this; a load that began under an older value drops its result and
		/// leaves `_loadingSolutions` alone.
		/// </summary>
		private int _solutionListVersion;
		/// <summary>
		/// A pending drag armed on press and cleared on release, on a move without the button held,
		/// or once the drag threshold is crossed.
		/// </summary>
		private (FrameworkElement Header, ExplorerNodeBase Node, Point Origin)? _browseDrag;
		/// <summary>
		/// While true, tree selection changes are not forwarded to the view model.
		/// </summary>
		private bool _restoringBrowseSelection;

		internal ILogger Logger { get; set; }
		internal IEnumerable<IExplorerCommandProvider> CommandProviders { get; set; } = Array.Empty<IExplorerCommandProvider>();
		internal IEnumerable<IExplorerCollectionOperation> CollectionOperations { get; set; } = Array.Empty<IExplorerCollectionOperation>();
		internal event Action FocusSearchRequested;

		private void BrowseHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_browseDrag = null;
			// Double-clicks, other node types and key nodes without OData key columns arm nothing.
			if (e.ClickCount != 1 || sender is not FrameworkElement header || header.DataContext is not ExplorerNodeBase node
				|| node is not (TableNode or TableColumnNode or TableRelationshipNode or TableKeyNode { ODataKeyColumns: { Length: > 0 } }))
				return;

			// The origin is measured against `BrowseTree`, as the move handler does, so distances
			// compare in one coordinate space.
			_browseDrag = (header, node, e.GetPosition(BrowseTree));
		}

		private void BrowseTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_browseDrag = null;
		}

		private void BrowseTree_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				_browseDrag = null;
				return;
			}
			if (_browseDrag is not { } drag)
				return;
			var (header, node, origin) = drag;

			var position = e.GetPosition(BrowseTree);
			// Both axes must stay under the system minimums for the move to count as a click; if
			// both minimums were 4 pixels, a move of 3 right and 2 down starts no drag.
			if (Math.Abs(position.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
				&& Math.Abs(position.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;

			// Cleared before the remaining checks, so one press gives at most one drag attempt.
			_browseDrag = null;

			// The header belongs to a virtualized tree item that may have been recycled or replaced (refresh, view switch)
			// between press and move, which would expose a stale node to the OData provider.
			if (node.SessionToken.IsCancellationRequested || !ReferenceEquals(header.DataContext, node))
				return;

			// Columns, relationships and keys take the entity set from their grandparent
			// `TableNode`. A column without a logical name or a relationship without an OData
			// relationship gets null.
			var entitySetName = node switch
			{
				TableNode table => table.EntitySetName,
				TableColumnNode column when column.LogicalName is { Length: > 0 } => (column.Parent?.Parent as TableNode)?.EntitySetName,
				TableRelationshipNode relationship when relationship.ODataRelationship != null => (relationship.Parent?.Parent as TableNode)?.EntitySetName,
				TableKeyNode { ODataKeyColumns: { Length: > 0 } } key => (key.Parent?.Parent as TableNode)?.EntitySetName,
				_ => null
			};
			// A null or empty entity set yields no OData item, but a FetchXml item may still allow
			// the drag.
			var dragItem = entitySetName switch
			{
				{ Length: > 0 } when node is TableNode => new ExplorerODataDragItem(entitySetName, null, null, null),
				{ Length: > 0 } when node is TableColumnNode column => new ExplorerODataDragItem(entitySetName, column.LogicalName, null, null),
				{ Length: > 0 } when node is TableRelationshipNode relationship => new ExplorerODataDragItem(entitySetName, null, relationship.ODataRelationship, null),
				{ Length: > 0 } when node is TableKeyNode { ODataKeyColumns: { Length: > 0 } key } => new ExplorerODataDragItem(entitySetName, null, null, key),
				_ => null
			};
			var fetchXmlDragItem = FetchXmlExplorerDragItem.FromNode(node);
			if (dragItem == null && fetchXmlDragItem == null)
				return;

			// The OData data object is preferred. Otherwise plain text falls back to the FetchXml
			// column, then join table, then table. FetchXml data is then added to whichever object
			// was built, so both formats travel together.
			var data = dragItem?.CreateDataObject()
				?? new DataObject(DataFormats.UnicodeText, fetchXmlDragItem.Column ?? fetchXmlDragItem.Join?.Table ?? fetchXmlDragItem.Table);
			fetchXmlDragItem?.WriteTo(data);
			e.Handled = true;
			DragDrop.DoDragDrop(header, data, DragDropEffects.Copy);
		}

		private void TreeViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			if (sender is not Shell.Controls.TreeViewItem container || container.DataContext is not ExplorerNodeBase node)
				return;

			// Handled so the default context menu stays closed; selecting the container makes the
			// clicked node the selected one.
			e.Handled = true;
			container.IsSelected = true;
			_returnFocus = container;

			// Provider commands come first, in provider order; collection operations are appended
			// after them.
			var items = CommandProviders.SelectMany(provider => provider.GetCommands(node)).ToList();
			if (DataContext is DataverseExplorerViewModel viewModel)
			{
				foreach (var operation in CollectionOperations.Where(operation => operation.SupportsScope(node)))
					items.Add(new()
					{
						Header = operation.Title + "…",
						Command = new AsyncRelayCommand(() => viewModel.BeginCollectionAsync(operation, node),
							() => viewModel.Collection == null && !node.SessionToken.IsCancellationRequested),
					});
			}

			// With no entries, nothing is shown, since the default menu was already suppressed.
			if (items.Count == 0)
				return;

			var menu = new Shell.Controls.ContextMenu
			{
				PlacementTarget = container,
				Placement = e.CursorLeft < 0 ? System.Windows.Controls.Primitives.PlacementMode.Bottom : System.Windows.Controls.Primitives.PlacementMode.MousePoint,
			};
			foreach (var entry in items)
				menu.Items.Add(CreateMenuItem(entry));
			menu.IsOpen = true;
		}

		/// <summary>
		/// Mirrors entries recursively; disabled items still show their tooltips.
		/// </summary>
		private static Shell.Controls.MenuItem CreateMenuItem(ExplorerMenuItem entry)
		{
			var item = new Shell.Controls.MenuItem
			{
				Header = entry.Header,
				ToolTip = entry.ToolTip,
				IsEnabled = entry.IsEnabled,
				Command = entry.Command,
				CommandParameter = entry.CommandParameter,
			};
			ToolTipService.SetShowOnDisabled(item, true);

			foreach (var child in entry.Children)
				item.Items.Add(CreateMenuItem(child));

			return item;
		}

		public DataverseExplorerWindowControl()
		{
			this.InitializeComponent();
			// Keeps the popup content as wide as the solution button.
			this.SolutionPickerContent.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(ActualWidth)) { Source = this.SolutionButton });
			this.Unloaded += (_, _) => this.SolutionPicker.IsOpen = false;
			this.PreviewKeyDown += (_, e) =>
			{
				if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
				{
					this.FocusSearchRequested?.Invoke();
					e.Handled = true;
				}
			};
			// Moves the PropertyChanged subscription to the new view model and drops the cached
			// solution list, which belonged to the old one.
			this.DataContextChanged += (_, e) =>
			{
				if (e.OldValue is DataverseExplorerViewModel oldViewModel)
					oldViewModel.PropertyChanged -= this.WorkspaceChanged;
				if (e.NewValue is DataverseExplorerViewModel viewModel)
					viewModel.PropertyChanged += this.WorkspaceChanged;
				this.ResetSolutionList();
			};
		}

		private void WorkspaceChanged(object sender, PropertyChangedEventArgs e)
		{
			// A load that is starting makes the cached solutions stale, so they are discarded.
			if (e.PropertyName == nameof(DataverseExplorerViewModel.IsLoading) && sender is DataverseExplorerViewModel loadingViewModel && loadingViewModel.IsLoading)
				this.ResetSolutionList();

			// Any property change while picking is not allowed closes the picker.
			if (sender is DataverseExplorerViewModel { CanPickSolution: false })
				this.SolutionPicker.IsOpen = false;

			if (e.PropertyName != nameof(DataverseExplorerViewModel.Collection))
				return;

			// Focus is restored only when a collection has just ended and focus is still inside
			// this control. Loaded priority lets layout settle first.
			if (sender is not DataverseExplorerViewModel { Collection: null } || Keyboard.FocusedElement is not DependencyObject focused || !this.IsAncestorOf(focused))
				return;

			this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => this._returnFocus?.Focus()));
		}

		private void ResetSolutionList()
		{
			// Incremented first, so a load in flight sees the change and drops its result.
			this._solutionListVersion++;
			this._solutions = null;
			this._loadingSolutions = false;
			this.SolutionPicker.IsOpen = false;
			this._solutionChoices = null;
			this.SolutionList.ItemsSource = null;
		}

		private async void SolutionButton_Click(object sender, RoutedEventArgs e)
		{
			await this.ToggleSolutionPickerAsync();
		}

		internal async System.Threading.Tasks.Task ToggleSolutionPickerAsync()
		{
			if (this.SolutionPicker.IsOpen)
			{
				this.SolutionPicker.IsOpen = false;
				return;
			}

			if (this.DataContext is not DataverseExplorerViewModel viewModel || !viewModel.CanPickSolution)
				return;

			this.SolutionSearch.Clear();
			// Before the first load, the list holds only "All components" and a loading status
			// shows.
			this.SetSolutionStatus(this._solutions == null ? "Loading solutions..." : null);
			this.PopulateSolutionChoices();
			this.SolutionPicker.IsOpen = true;
			// The popup opens before loading; the load returns at once if the list is cached or
			// already loading.
			await this.LoadSolutionListAsync();
		}

		private async System.Threading.Tasks.Task LoadSolutionListAsync()
		{
			if (this.DataContext is not DataverseExplorerViewModel viewModel
				|| !viewModel.CanPickSolution
				|| this._solutions != null
				|| this._loadingSolutions)
				return;

			this._loadingSolutions = true;
			var version = this._solutionListVersion;
			try
			{
				var solutions = await viewModel.ListSolutionsAsync();
				// Discards solutions that arrive after a reset.
				if (version != this._solutionListVersion)
					return;

				this._solutions = solutions;
				this.PopulateSolutionChoices();
				this.UpdateSolutionSearchStatus();
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				Logger?.LogError(exception, "Could not load Dataverse solutions.");
				// `_solutions` stays null, so the next open tries again.
				if (version == this._solutionListVersion)
					this.SetSolutionStatus("Could not load solutions. Reopen the picker to retry.");
			}
			finally
			{
				// Only the current version clears the flag; after a reset, a newer load may own
				// it.
				if (version == this._solutionListVersion)
					this._loadingSolutions = false;
			}
		}

		private void PopulateSolutionChoices()
		{
			// Matching is by SolutionId, and "All components" has a null solution, so a view model
			// with no solution selects it.
			var selected = (this.DataContext as DataverseExplorerViewModel)?.Solution;
			var choices = new List<SolutionChoice>
			{
				new("All components", null),
			};
			if (this._solutions != null)
				choices.AddRange(this._solutions.Select(solution => new SolutionChoice(SolutionLabel(solution), solution)));

			this._solutionChoices = new ListCollectionView(choices)
			{
				Filter = item => MatchesSolutionQuery(item)
			};
			this.SolutionList.ItemsSource = this._solutionChoices;
			this.SolutionList.SelectedItem = choices.FirstOrDefault(choice => choice.Solution?.SolutionId == selected?.SolutionId);
			if (this.SolutionList.SelectedItem is { } selection)
				this.SolutionList.ScrollIntoView(selection);
		}

		private bool MatchesSolutionQuery(object item)
		{
			var query = this.SolutionSearch.Text.Trim();
			// "All components" always passes. Other entries match a case-insensitive substring of
			// "Friendly (unique)", and an empty query matches all of them.
			return item is SolutionChoice { Solution: null } || item is SolutionChoice choice && choice.Caption.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		private void SolutionSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			this._solutionChoices?.Refresh();
			this.UpdateSolutionSearchStatus();
		}

		private void UpdateSolutionSearchStatus()
		{
			if (this._solutions == null)
				return;

			// A count of 1 means only the always-shown "All components" is left. This is reported
			// only after loading, and only for a non-empty query.
			this.SetSolutionStatus(this.SolutionList.Items.Count == 1 && this.SolutionSearch.Text.Trim().Length > 0 ? "No matching solutions." : null);
		}

		private async void SolutionList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Maps the clicked element to its `ListBoxItem`; clicks outside any item do nothing.
			if (e.OriginalSource is DependencyObject source
				&& ItemsControl.ContainerFromElement(this.SolutionList, source) is ListBoxItem { DataContext: SolutionChoice choice })
				await this.ApplySolutionAsync(choice.Solution);
		}

		private async void SolutionPicker_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Down && this.SolutionSearch.IsKeyboardFocusWithin)
			{
				e.Handled = true;
				// Down from the search box goes to the first real solution, or to "All components"
				// when nothing else is visible.
				var first = this.SolutionList.Items.Cast<SolutionChoice>().FirstOrDefault(choice => choice.Solution != null)
					?? this.SolutionList.Items.Cast<SolutionChoice>().FirstOrDefault();
				if (first != null)
				{
					this.SolutionList.SelectedItem = first;
					this.SolutionList.ScrollIntoView(first);
					// The container may not be realized yet, in which case the list itself takes
					// focus.
					if (this.SolutionList.ItemContainerGenerator.ContainerFromItem(first) is ListBoxItem container)
						container.Focus();
					else
						this.SolutionList.Focus();
				}
				return;
			}
			if (e.Key != Key.Return)
				return;

			e.Handled = true;
			var query = this.SolutionSearch.Text.Trim();
			// Enter applies the highlighted item when the list has focus or the query is empty;
			// otherwise the typed text is resolved.
			if ((this.SolutionList.IsKeyboardFocusWithin || query.Length == 0) && this.SolutionList.SelectedItem is SolutionChoice selected)
			{
				await this.ApplySolutionAsync(selected.Solution);
				return;
			}
			if (query.Equals("All components", StringComparison.OrdinalIgnoreCase))
			{
				await this.ApplySolutionAsync(null);
				return;
			}
			if (this._solutions == null || query.Length == 0)
				return;

			// Exactly one match is applied; zero or several only update the status.
			var matches = FindSolutions(this._solutions, query);
			if (matches.Length == 1)
				await this.ApplySolutionAsync(matches[0]);
			else
				this.SetSolutionStatus(matches.Length == 0 ? "No matching solutions." : "Several solutions match. Select one from the list.");
		}

		internal async System.Threading.Tasks.Task ApplySolutionAsync(ExplorerSolution solution)
		{
			// Closed before the checks, so the popup closes even when picking is no longer
			// allowed.
			this.SolutionPicker.IsOpen = false;
			if (this.DataContext is not DataverseExplorerViewModel viewModel || !viewModel.CanPickSolution)
				return;

			await viewModel.SetSolutionAsync(solution);
		}

		private void SetSolutionStatus(string message)
		{
			this.SolutionPickerStatus.Text = message ?? string.Empty;
			this.SolutionPickerStatus.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
		}

		internal static ExplorerSolution[] FindSolutions(ExplorerSolution[] solutions, string name)
		{
			// Checks run in order. First, an exact full label or unique name gives one result.
			// Then exact friendly names, which may give several. Last, a substring of either name.
			// With "Sales (sales)" and "Sales (salesext)", "sales" returns the first; "sal"
			// returns both.
			var byCaption = solutions.FirstOrDefault(solution => SolutionLabel(solution).Equals(name, StringComparison.OrdinalIgnoreCase) || solution.UniqueName.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (byCaption != null)
				return new[] { byCaption };

			var exactNames = solutions.Where(solution => solution.FriendlyName.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
			return exactNames.Length > 0
				? exactNames
				: solutions.Where(solution => solution.FriendlyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || solution.UniqueName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
		}

		private static string SolutionLabel(ExplorerSolution solution)
		{
			return solution.FriendlyName + " (" + solution.UniqueName + ")";
		}

		private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is Shell.Controls.TreeViewItem treeViewItem && this.DataContext is DataverseExplorerViewModel viewModel)
			{
				// `OriginalSource` is the item that actually expanded, since the event bubbles
				// through ancestor items.
				viewModel.NodeExpandedCommand.Execute(treeViewItem.DataContext);
			}
		}

		private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (this._restoringBrowseSelection)
				return;

			if (this.DataContext is DataverseExplorerViewModel viewModel)
				viewModel.SelectedNode = e.NewValue as ExplorerNodeBase;
		}

		internal async System.Threading.Tasks.Task<uint> ClearBrowseSearchAsync(bool matchCase)
		{
			if (this.DataContext is not DataverseExplorerViewModel viewModel)
				return 0;

			// Captured before the search is cleared, because rebuilding the tree can drop the
			// selection.
			var selected = this.BrowseTree.SelectedItem as ExplorerNodeBase;
			if (selected == null)
				return await viewModel.ApplySearchAsync(string.Empty, matchCase);

			this._restoringBrowseSelection = true;
			try
			{
				var matches = await viewModel.ApplySearchAsync(string.Empty, matchCase);
				var path = new Stack<ExplorerNodeBase>();
				// Pushing from the selected node up to the root makes the pops walk root first.
				for (var node = selected; node != null; node = node.Parent)
					path.Push(node);

				ItemsControl owner = this.BrowseTree;
				while (path.Count > 0)
				{
					var node = path.Pop();
					// Layout must run so containers for just-expanded parents exist.
					this.BrowseTree.UpdateLayout();
					if (owner.ItemContainerGenerator.ContainerFromItem(node) is not Shell.Controls.TreeViewItem container)
					{
						// The item is virtualized away: its index is brought into view through the
						// owner's panel and the lookup is retried. The walk stops if the node is
						// gone or no panel is found.
						var index = owner.Items.IndexOf(node);
						if (index < 0)
							break;

						var panel = FindItemsPanel(owner, owner);
						if (panel == null)
							break;

						panel.BringIndexIntoViewPublic(index);
						this.BrowseTree.UpdateLayout();
						if (owner.ItemContainerGenerator.ContainerFromItem(node) is not Shell.Controls.TreeViewItem realizedContainer)
							break;

						container = realizedContainer;
					}

					if (path.Count == 0)
					{
						// `SetCurrentValue` keeps bindings on the property; scrolling targets only
						// the header row, at least 1 pixel tall.
						container.SetCurrentValue(TreeViewItem.IsSelectedProperty, true);
						container.BringIntoView(new Rect(0, 0, 1, Math.Max(1, container.HeaderHeight)));
						break;
					}

					// Ancestors are expanded so their children's containers can be generated.
					container.SetCurrentValue(TreeViewItem.IsExpandedProperty, true);
					owner = container;
				}

				return matches;
			}
			finally
			{
				this._restoringBrowseSelection = false;
				// Runs even on early stop or exception, so the view model gets whatever selection
				// actually landed.
				viewModel.SelectedNode = this.BrowseTree.SelectedItem as ExplorerNodeBase;
			}
		}

		private static VirtualizingPanel FindItemsPanel(DependencyObject visual, ItemsControl owner)
		{
			// The first items host on a branch ends that branch's search; it counts only if the
			// given owner owns it and it virtualizes.
			if (visual is Panel { IsItemsHost: true } panel)
				return ItemsControl.GetItemsOwner(panel) == owner ? panel as VirtualizingPanel : null;

			for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(visual); i++)
			{
				var candidate = FindItemsPanel(System.Windows.Media.VisualTreeHelper.GetChild(visual, i), owner);
				if (candidate != null)
					return candidate;
			}
			return null;
		}

		/// <summary>
		/// Caption is the text the filter searches; a null Solution is the "All components" entry.
		/// </summary>
		private sealed record SolutionChoice(string Caption, ExplorerSolution Solution);
	}
}
