/*
 * The run panel of an .odata editor, shown below or beside the text (Placement moves it). Its
 * toolbar runs the whole document or the request at the caret through the buffer's
 * ODataRemoteExecution, cancels the run and exports one part of the selected response or of all
 * of them. Below, once a run exists, the rows show their state and status; selecting one loads its
 * details (status, body, headers, raw transcript, assertions, request), and a double click goes to
 * its request. The panel also hands the selected environment to the buffer session, so the
 * variables of odata-client.env.json load, and shows the session's loading state and warnings.
 */
#nullable disable
namespace BraneNia.OData;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using Microsoft.Win32;
using StreamJsonRpc;
using BraneNia.Environments;
using BraneNia.Shell.Controls;
using BraneNia.Shell.Styles;
using Button = BraneNia.Shell.Controls.Button;
using DataGrid = BraneNia.Shell.Controls.DataGrid;
using DataGridTextColumn = BraneNia.Shell.Controls.DataGridTextColumn;
using ProgressControl = BraneNia.Shell.Controls.ProgressControl;
using TabItem = BraneNia.Shell.Controls.TabItem;
using TextBlock = BraneNia.Shell.Controls.TextBlock;
using TextBox = BraneNia.Shell.Controls.TextBox;

/// <summary>
/// Toolbar and progress bar dock at the top; the results grid, added last, fills the rest of the
/// panel.
/// </summary>
sealed class ODataResponseMargin : DockPanel
{
	readonly IWpfTextView view;
	readonly ODataBufferSession session;
	readonly ODataRemoteExecution remote;
	readonly Button runDocument = EditorToolbarButton.IconButton();
	readonly Button runRequest = EditorToolbarButton.IconButton();
	readonly Button cancel = EditorToolbarButton.IconButton();
	readonly DropDownButton export = new() { Content = "Export", Kind = ButtonKind.Subtle, ShowDropDownGlyph = true };
	readonly TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
	readonly ProgressControl progress = new() { Kind = ProgressKind.BarIndeterminate, Height = 2 };
	readonly DataGrid rows = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column };
	readonly TextBlock responseStatus = new() { Margin = new Thickness(4) };
	readonly TabControl details = new();
	readonly Grid results = new() { Visibility = Visibility.Collapsed };
	/// <summary>
	/// The last environment handed to SelectAsync. It may be null or invalid, so Run and ShowStatus
	/// check IsValid before using it.
	/// </summary>
	DataverseEnvironment environment;

	internal ODataResponseMargin(IWpfTextView view, IEnvironmentSelection environments, ODataRunClient client)
	{
		this.view = view;
		session = ODataBufferSession.Get(view.TextBuffer);
		remote = session.GetRemoteExecution(client);
		// Moving the margin calls Orient, which switches between the bottom and right-hand sizes.
		Placement = new EditorMarginPlacement(this, false, Orient);
		SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
		status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, ShellColors.TextFillPrimaryBrushKey);
		responseStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, ShellColors.TextFillPrimaryBrushKey);
		EditorToolbarButton.SetIconButtonAction(runDocument, KnownMonikers.RunAll, "Run all requests");
		EditorToolbarButton.SetIconButtonAction(runRequest, KnownMonikers.Run, "Run the request at the caret");
		EditorToolbarButton.SetIconButtonAction(cancel, KnownMonikers.Stop, "Cancel the run");
		runDocument.Click += (_, _) => Run(false);
		runRequest.Click += (_, _) => Run(true);
		// Cancel is passed null, and the panel has no other way to cancel.
		cancel.Click += (_, _) => remote.Cancel(null);
		export.DropDown = new BraneNia.Shell.Controls.ContextMenu();
		AddExport("selected response", false);
		AddExport("all responses (.zip)", true);

		// Docked left one after another; the status takes the rest of the line.
		var toolbar = new DockPanel();
		toolbar.Children.Add(runDocument);
		toolbar.Children.Add(runRequest);
		toolbar.Children.Add(cancel);
		toolbar.Children.Add(export);
		toolbar.Children.Add(status);
		SetDock(toolbar, Dock.Top);
		SetDock(progress, Dock.Top);
		Children.Add(toolbar);
		Children.Add(progress);

		// The "Response.Status" path reads through a row's Response, which is null until a
		// response exists, so the cell stays empty until then. The time format rounds, e.g. 153.6
		// becomes "154 ms".
		rows.Columns.Add(Column("State", nameof(ODataExecutionRow.State)));
		rows.Columns.Add(Column("Status", "Response.Status"));
		rows.Columns.Add(Column("Time", nameof(ODataExecutionRow.ElapsedMilliseconds), "{0:0} ms"));
		rows.Columns.Add(Column("Method", "Request.Method"));
		rows.Columns.Add(Column("Request", "Request.Target"));
		rows.Columns.Add(Column("Message", nameof(ODataExecutionRow.Message)));
		rows.SelectionChanged += (_, _) => ShowDetails();
		rows.MouseDoubleClick += (_, _) => GoToRequest();
		// ShowDetailsAsync fills these tabs by position, so their order must match its parts
		// array. The Request tab gets a null tag, and ExportTab falls back to the body for it.
		AddTab("Body", ODataExportTab.Body);
		AddTab("Headers", ODataExportTab.Headers);
		AddTab("Raw", ODataExportTab.Raw);
		AddTab("Assertions", ODataExportTab.Assertions);
		AddTab("Request", null);
		// The rows take one star and the details two, so the details get two thirds of the height
		// left after the status line.
		results.RowDefinitions.Add(new RowDefinition());
		results.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		results.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
		Grid.SetRow(responseStatus, 1);
		Grid.SetRow(details, 2);
		results.Children.Add(rows);
		results.Children.Add(responseStatus);
		results.Children.Add(details);
		Children.Add(results);

		ContextMenu = new BraneNia.Shell.Controls.ContextMenu();
		Placement.AddMoveCommand(ContextMenu);
		// The initial layout is the bottom one. Show then brings the buttons and rows in line with
		// any result the buffer's remote execution already holds.
		Orient(false);
		Show();

		remote.Changed += RemoteChanged;
		session.VariablesChanged += VariablesChanged;
		DataverseEnvironmentProvider.EnvironmentChanged += EnvironmentChanged;
		view.Closed += Closed;
		// The selected environment is fetched asynchronously, so the status names no environment
		// until SelectAsync sets the field.
		ThreadHelper.JoinableTaskFactory.RunAsync(async () => await SelectAsync(await environments.GetSelectedEnvironmentAsync()))
			.FileAndForget("BraneNia/OData/Environment");
	}

	internal EditorMarginPlacement Placement { get; }

	static DataGridTextColumn Column(string header, string path, string format = null) =>
		new() { Header = header, Binding = new Binding(path) { Mode = BindingMode.OneWay, StringFormat = format } };

	void AddTab(string header, ODataExportTab? tab)
	{
		details.Items.Add(new TabItem
		{
			Header = header,
			Tag = tab,
			Content = new TextBox
			{
				IsReadOnly = true,
				FontFamily = new FontFamily("Consolas"),
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto
			}
		});
	}

	void AddExport(string what, bool all)
	{
		var item = new BraneNia.Shell.Controls.MenuItem();
		item.Click += (_, _) => ThreadHelper.JoinableTaskFactory.RunAsync(() => ExportAsync(all)).FileAndForget("BraneNia/OData/Export");
		// The header is rebuilt each time the drop-down opens because the selected tab may have
		// changed, e.g. "Export Headers of the selected response…".
		export.DropDown.Opened += (_, _) => item.Header = $"Export {ExportTab} of the {what}…";
		export.DropDown.Items.Add(item);
	}

	// The part the selected details tab shows; the Request tab, which has no export, exports the body.
	ODataExportTab ExportTab => (details.SelectedItem as TabItem)?.Tag as ODataExportTab? ?? ODataExportTab.Body;

	// Bottom: the full width and a fixed height; right: a fixed width and the full height.
	void Orient(bool isRight)
	{
		// NaN lets WPF size that dimension to the available space.
		Width = isRight ? 420 : double.NaN;
		results.Height = isRight ? double.NaN : 260;
	}

	Task SelectAsync(DataverseEnvironment selected)
	{
		// The field is set before the session loads the environment's variables, so a status
		// refresh during the load already shows the new name.
		environment = selected;
		return session.SetEnvironmentAsync(selected);
	}

	void EnvironmentChanged(DataverseEnvironment selected) => SelectAsync(selected).Forget();

	/// <summary>
	/// Posted to the dispatcher so that ShowStatus touches the controls on the panel's own thread.
	/// </summary>
	void VariablesChanged(object sender, EventArgs args) => Dispatcher.BeginInvoke((Action)ShowStatus);

	void RemoteChanged(object sender, EventArgs args) => Show();

	/// <summary>
	/// The checks run in order, and the first failure only writes its message to the status. A
	/// whole-document run leaves request null.
	/// </summary>
	void Run(bool single)
	{
		ThreadHelper.ThrowIfNotOnUIThread();
		var snapshot = view.TextSnapshot;
		var text = snapshot.GetText();
		var selected = environment is { IsValid: true } valid ? valid : null;
		ODataRequest request = null;
		if (selected is null)
		{
			status.Text = "Select a Dataverse environment to run requests.";
		}
		else if (!session.TryCreateDocument(text, selected.Name, out var document, out var error))
		{
			status.Text = error;
		}
		else if (document.Requests.Count == 0 || single && (request = document.FindRequestAtLine(
			view.Caret.Position.BufferPosition.GetContainingLine().LineNumber)) is null)
		{
			status.Text = single ? "Place the caret in a request to run it." : "The document holds no request.";
		}
		else if (session.GetExecutionDocument(text) is { } execution && remote.TryStart(execution, document, request, selected))
		{
			// The run's rows are tied to this snapshot, so GoToRequest can later map a row into
			// the current text.
			session.SetRunNavigation(remote.Result, snapshot);
			Show();
		}
	}

	void Show()
	{
		var result = remote.Result;
		progress.IsRunning = remote.IsExecuting;
		runDocument.IsEnabled = runRequest.IsEnabled = !remote.IsExecuting;
		cancel.IsEnabled = remote.IsExecuting;
		export.IsEnabled = result is not null && !remote.IsExecuting;
		results.Visibility = result is null ? Visibility.Collapsed : Visibility.Visible;
		// Refreshing the same list shows rows whose state changed in place; a new result's list is
		// bound fresh.
		if (ReferenceEquals(rows.ItemsSource, result?.Rows))
			rows.Items.Refresh();
		else
			rows.ItemsSource = result?.Rows;
		ShowStatus();
		ShowDetails();
	}

	void ShowStatus()
	{
		// Empty parts are dropped and the rest joined with two spaces. The loading message takes
		// precedence over a configuration error, and that over a profile warning.
		status.Text = string.Join("  ", new[]
		{
			environment is { IsValid: true } ? environment.Name : "No Dataverse environment selected.",
			session.IsLoading ? "Loading odata-client.env.json…" : session.ConfigurationError ?? session.ProfileWarning,
			remote.Result?.StopReason
		}.Where(part => !string.IsNullOrEmpty(part)));
		status.ToolTip = session.EnvironmentFilePath;
	}

	void ShowDetails() => ThreadHelper.JoinableTaskFactory.RunAsync(ShowDetailsAsync).FileAndForget("BraneNia/OData/Details");

	/// <summary>
	/// Any failure other than these two exception types reaches FileAndForget, and the tabs are
	/// left as they were.
	/// </summary>
	async Task ShowDetailsAsync()
	{
		var result = remote.Result;
		var row = rows.SelectedItem as ODataExecutionRow;
		string problem = null;
		if (result is not null && row is not null)
		{
			try { await remote.LoadDetailsAsync(result, row); }
			catch (Exception error) when (error is InvalidOperationException or RemoteRpcException) { problem = error.Message; }
		}
		// The selection can change during the await; a load for an older row then leaves the newer
		// one's details alone.
		if (row != rows.SelectedItem) return;
		var response = row?.Response;
		// Example summary: "200 OK  153 ms  2048 bytes". With no response, the row's message is
		// shown instead.
		responseStatus.Text = problem ?? (response is null ? row?.Message
			: $"{response.Status}  {response.ElapsedMilliseconds:0} ms  {response.ContentByteLength} bytes"
				+ (response.PreviewTruncated ? "  (the body is shown in part; export it for the whole)" : ""));
		// The same order as the tabs added in the constructor; a null part clears its tab.
		string[] parts =
		[
			response?.Body,
			response?.Headers,
			response?.Raw,
			response is null ? null : ODataResponseFormatter.AssertionDetails(response),
			response?.Request
		];
		for (var index = 0; index < parts.Length; index++)
			((TextBox)((TabItem)details.Items[index]).Content).Text = parts[index] ?? "";
	}

	void GoToRequest()
	{
		// Nothing happens when the session cannot map the row's request into the current snapshot.
		if (rows.SelectedItem is ODataExecutionRow row && session.GetRunNavigation(remote.Result, row.Id, view.TextSnapshot) is { } point)
		{
			view.Caret.MoveTo(point);
			view.Caret.EnsureVisible();
			view.VisualElement.Focus();
		}
	}

	async Task ExportAsync(bool all)
	{
		var result = remote.Result;
		// Exporting all responses uses no row; a single export needs a selected row that has a
		// response.
		var row = all ? null : rows.SelectedItem as ODataExecutionRow;
		var tab = ExportTab;
		if (result is null || !all && row?.Response is null) return;
		var dialog = new SaveFileDialog
		{
			FileName = all ? Path.GetFileNameWithoutExtension(session.SavedDocumentPath ?? "odata") + "-" + tab.ToString().ToLowerInvariant() + ".zip"
				: ODataResponseExport.GetFileName(row, tab)
		};
		if (dialog.ShowDialog() != true) return;
		try
		{
			var count = await remote.ExportAsync(result, row, tab, dialog.FileName);
			// The count is the number of response parts written; zero gets its own message.
			await VS.StatusBar.ShowMessageAsync(count == 0 ? "Nothing was exported." : $"Exported {count} response part(s) to {dialog.FileName}.");
		}
		catch (RemoteRpcException error)
		{
			await VS.StatusBar.ShowMessageAsync("The export failed: " + error.Message);
		}
	}

	/// <summary>
	/// The static EnvironmentChanged event would otherwise keep this margin alive after its view
	/// closes.
	/// </summary>
	void Closed(object sender, EventArgs args)
	{
		view.Closed -= Closed;
		remote.Changed -= RemoteChanged;
		session.VariablesChanged -= VariablesChanged;
		DataverseEnvironmentProvider.EnvironmentChanged -= EnvironmentChanged;
	}
}
