/*
 * The FetchXML results panel below the editor, one per view. A run, started from the button above a <fetch>
 * (FetchXmlActionTagger), first asks for the values of the query's parameters ({{name}} placeholders and <param>
 * elements) when it declares any, then starts the query through FetchXmlQueryService and shows its first page
 * in a grid. The toolbar pages back and forth, cancels the running page, copies or saves the page or saves every
 * row (FetchXmlResultActions), and hides the panel. The panel stays hidden until the first run. The provider
 * below places it in the bottom margin.
 */
namespace BraneNia.FetchXml.Margin;

using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml.Linq;
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using BraneNia.FetchXml.Model;
using BraneNia.Logging.Compatibility;
using BraneNia.Shell.Controls;
using Button = BraneNia.Shell.Controls.Button;
using DataGrid = BraneNia.Shell.Controls.DataGrid;
using DataGridTextColumn = BraneNia.Shell.Controls.DataGridTextColumn;
using ProgressControl = BraneNia.Shell.Controls.ProgressControl;

internal sealed class BrowserMargin : DockPanel, IWpfTextViewMargin
{
    internal const string MarginName = "BraneNia.FetchXml.Results";

    private readonly FetchXmlQueryService queries;
    private readonly ILogger logger;
    private readonly FetchXmlResultActions actions;
    private readonly DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, Height = 240 };
    private readonly BraneNia.Shell.Controls.TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly ProgressControl progress = new() { Height = 4 };
    private readonly Button previous = EditorToolbarButton.IconButton();
    private readonly Button next = EditorToolbarButton.IconButton();
    private readonly Button cancel = EditorToolbarButton.IconButton();
    /// <summary>Non-null while a run or a page read is in progress; a newer one cancels it.</summary>
    private CancellationTokenSource running;
    private FetchXmlRun run;
    private FetchXmlResultSet page;
    private bool disposed;

    public BrowserMargin(ITextView view, FetchXmlQueryService queries, ILogger logger)
    {
        this.queries = queries;
        this.logger = logger;
        this.Visibility = Visibility.Collapsed;
        this.SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
        string documentName = view.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument document) ? document.FilePath : "";
        this.actions = new FetchXmlResultActions(
            () => this.page is null ? null : new FetchXmlResultExport(this.page.Columns, this.page.Rows), () => this.run, documentName);

        EditorToolbarButton.SetIconButtonAction(this.previous, KnownMonikers.Backwards, "Previous page");
        EditorToolbarButton.SetIconButtonAction(this.next, KnownMonikers.Forwards, "Next page");
        EditorToolbarButton.SetIconButtonAction(this.cancel, KnownMonikers.Stop, "Cancel");
        this.previous.Click += async (_, _) => await this.ExecuteAsync(token => this.ShowAsync(this.run.CurrentPage - 1, token));
        this.next.Click += async (_, _) => await this.ExecuteAsync(token => this.ShowAsync(this.run.CurrentPage + 1, token));
        this.cancel.Click += (_, _) => this.running?.Cancel();
        Button close = EditorToolbarButton.IconButton();
        EditorToolbarButton.SetIconButtonAction(close, KnownMonikers.Close, "Close results");
        close.Click += (_, _) =>
        {
            this.running?.Cancel();
            this.Visibility = Visibility.Collapsed;
        };

        DockPanel toolbar = new() { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(close, Dock.Right);
        toolbar.Children.Add(close);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        buttons.Children.Add(this.previous);
        buttons.Children.Add(this.next);
        buttons.Children.Add(this.cancel);
        buttons.Children.Add(this.actions);
        DockPanel.SetDock(buttons, Dock.Left);
        toolbar.Children.Add(buttons);
        this.status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, BraneNia.Shell.Styles.ShellColors.TextFillPrimaryBrushKey);
        toolbar.Children.Add(this.status);
        foreach (FrameworkElement top in new FrameworkElement[] { toolbar, this.progress, this.actions.ExportProgress })
        {
            DockPanel.SetDock(top, Dock.Top);
            this.Children.Add(top);
        }
        this.Children.Add(this.grid);
        this.UpdateButtons();
        view.Closed += (_, _) => this.Dispose();
    }

    public FrameworkElement VisualElement => this;

    public double MarginSize => this.Visibility == Visibility.Visible ? this.ActualHeight : 0;

    public bool Enabled => !this.disposed;

    public ITextViewMargin GetTextViewMargin(string marginName) => marginName == MarginName ? this : null;

    /// <summary>
    /// Runs the text of one &lt;fetch&gt; element. Its parameters are asked for first; a parameter left without a
    /// value or default stops the run, as the CLI does.
    /// </summary>
    internal async Task RunAsync(string fetchXml)
    {
        XmlDocumentSyntax syntax = Parser.ParseText(fetchXml);
        var (xml, unresolved, parameters) = FetchXmlParameterParser.ParseParameters(syntax, fetchXml, null);
        if (parameters.Count > 0)
        {
            FetchXmlParameterDialog dialog = new(parameters);
            if (dialog.ShowModal() != true)
            {
                return;
            }
            (xml, unresolved, _) = FetchXmlParameterParser.ParseParameters(syntax, fetchXml, dialog.GetOverrides());
        }

        this.Visibility = Visibility.Visible;
        this.run = null;
        this.page = null;
        this.grid.Columns.Clear();
        this.grid.ItemsSource = null;
        this.actions.UpdateAvailability(false);
        await this.ExecuteAsync(async token =>
        {
            if (unresolved.Count > 0)
            {
                throw new InvalidOperationException($"Missing required FetchXML parameter '{unresolved[0].Name}'.");
            }
            string entity = (string)XElement.Parse(xml).Element("entity")?.Attribute("name")
                ?? throw new InvalidOperationException("The FetchXML has no <entity name=\"…\">.");
            FetchXmlRun started = await this.queries.StartAsync(new FetchXmlExecutionInput(entity, xml), FetchXmlRun.DefaultPageSize, token);
            token.ThrowIfCancellationRequested();
            this.run = started;
            await this.ShowAsync(this.run.FirstPage, token);
        });
    }

    /// <summary>
    /// Holds the progress bar and the Cancel button for one piece of work, after cancelling the one before. A
    /// failure is logged and shown in the status text.
    /// </summary>
    private async Task ExecuteAsync(Func<CancellationToken, Task> work)
    {
        this.running?.Cancel();
        using CancellationTokenSource cancellation = new();
        this.running = cancellation;
        this.status.Text = "Running FetchXML query…";
        this.UpdateButtons();
        try
        {
            await work(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (ReferenceEquals(this.running, cancellation))
            {
                this.status.Text = "Canceled.";
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "The FetchXML query failed.");
            this.status.Text = ex.Message;
        }
        finally
        {
            if (ReferenceEquals(this.running, cancellation))
            {
                this.running = null;
            }
            this.UpdateButtons();
        }
    }

    private async Task ShowAsync(int number, CancellationToken token)
    {
        var result = await this.run.ReadAsync(number, token);
        token.ThrowIfCancellationRequested();
        this.run.Show(number, result);
        this.page = result.Result;
        this.grid.Columns.Clear();
        foreach (FetchXmlResultColumn column in this.page.Columns)
        {
            // A text block header keeps the underscores of column names, which a string header takes as access keys.
            this.grid.Columns.Add(new DataGridTextColumn
            {
                Header = new System.Windows.Controls.TextBlock { Text = column.Name },
                Binding = new Binding($"[{column.Index}]"),
            });
        }
        this.grid.ItemsSource = this.page.Rows.Select(row => this.page.Columns.Select(column => row[column.Index]).ToArray()).ToList();
        this.status.Text = $"Page {number}: {this.page.Rows.Count:N0} rows";
        this.actions.UpdateAvailability(this.page.Rows.Count > 0);
    }

    private void UpdateButtons()
    {
        bool idle = this.running is null;
        this.progress.IsRunning = !idle;
        this.progress.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        this.cancel.IsEnabled = !idle;
        this.previous.IsEnabled = idle && this.run is { HasPrevious: true };
        this.next.IsEnabled = idle && this.run is { HasNext: true };
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }
        this.disposed = true;
        this.running?.Cancel();
        this.actions.CancelExport();
    }
}

/// <summary>Places the view's results panel, which the action tagger shares, in the bottom margin of editable views.</summary>
[Export(typeof(IWpfTextViewMarginProvider))]
[Name(BrowserMargin.MarginName)]
[ContentType("BraneNia.FetchXmlLsp")]
[MarginContainer(PredefinedMarginNames.Bottom)]
[Order(After = PredefinedMarginNames.BottomControl)]
[TextViewRole(PredefinedTextViewRoles.Document)]
internal sealed class BrowserMarginProvider : IWpfTextViewMarginProvider
{
    [Import] internal FetchXmlQueryService Queries { get; set; }
    [Import] internal ILogger<FetchXmlActionProvider> Logger { get; set; }

    public IWpfTextViewMargin CreateMargin(IWpfTextViewHost host, IWpfTextViewMargin container) =>
        host.TextView.Roles.Contains(PredefinedTextViewRoles.Editable)
            ? host.TextView.Properties.GetOrCreateSingletonProperty(() => new BrowserMargin(host.TextView, this.Queries, this.Logger))
            : null;
}
