/*
 * Gives an editor toolbar two split buttons, Copy and Save, that act on a snapshot of the current
 * result page, plus a Save all export that streams a whole run to a file. The page snapshot comes
 * from the capture delegate, and the full run comes from captureRun. The export's progress panel
 * is exposed as ExportProgress for the host to place. The shared flags closed, busy and hasRows
 * gate every action. RunAsync and SaveAllAsync each set busy before their work and clear it in a
 * finally, calling UpdateAvailability both times. After CancelExport no further action runs.
 */
namespace BraneNia.FetchXml.Margin;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.Win32;
using BraneNia.Shell.Controls;
using BraneNia.Shell.Styles;
using Button = BraneNia.Shell.Controls.Button;
using ContextMenu = BraneNia.Shell.Controls.ContextMenu;
using MenuItem = BraneNia.Shell.Controls.MenuItem;
using Separator = BraneNia.Shell.Controls.Separator;

internal sealed class FetchXmlResultActions : StackPanel
{
    /// <summary>
    /// Returns the page snapshot to act on; a null result makes RunAsync return without doing
    /// anything.
    /// </summary>
    private readonly Func<FetchXmlResultExport> capture;
    /// <summary>
    /// A non-null run keeps the toolbar enabled even when the page has no rows, so Save all stays
    /// reachable.
    /// </summary>
    private readonly Func<FetchXmlRun> captureRun;
    private readonly string fileName;
    /// <summary>
    /// Holds the controls that need rows on the page. UpdateAvailability toggles them as a group.
    /// </summary>
    private readonly List<Control> pageControls = [];
    private readonly BraneNia.Shell.Controls.TextBlock exportLabel = new();
    private readonly ProgressControl exportBar = new()
    {
        Kind = ProgressKind.BarIndeterminate,
        Height = 4,
    };
    private readonly Button cancelExport = new() { Content = "Cancel", Kind = ButtonKind.Subtle };
    /// <summary>
    /// Non-null only while SaveAllAsync is exporting; the progress callback compares against it by
    /// reference.
    /// </summary>
    private CancellationTokenSource exportCancellation;
    /// <summary>
    /// Set once by CancelExport and never cleared, so every later action is refused.
    /// </summary>
    private bool closed;
    private bool hasRows;
    private bool busy;

    internal FetchXmlResultActions(Func<FetchXmlResultExport> capture, Func<FetchXmlRun> captureRun, string documentName)
    {
        this.capture = capture;
        this.captureRun = captureRun;
        string baseName = System.IO.Path.GetFileNameWithoutExtension(documentName);
        // For example, "query.fetchxml" gives "query-results", while an empty or whitespace name
        // gives "fetchxml-results".
        this.fileName = (String.IsNullOrWhiteSpace(baseName) ? "fetchxml" : baseName) + "-results";
        this.Orientation = Orientation.Horizontal;
        this.VerticalAlignment = VerticalAlignment.Center;
        this.Children.Add(this.CreateSplitButton(KnownMonikers.Copy, "Copy", (result, choice) => CopyAsync(result, choice)));
        this.Children.Add(this.CreateSplitButton(KnownMonikers.Save, "Save", this.SaveAsync, true));
        // Starts with page actions disabled; the toolbar as a whole is enabled only if captureRun
        // already returns a run.
        this.UpdateAvailability(false);

        DockPanel progress = new();
        DockPanel.SetDock(this.cancelExport, Dock.Right);
        progress.Children.Add(this.cancelExport);
        this.exportLabel.VerticalAlignment = VerticalAlignment.Center;
        this.exportLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, ShellColors.TextFillPrimaryBrushKey);
        progress.Children.Add(this.exportLabel);

        // Stays collapsed until a full export begins.
        StackPanel panel = new() { Margin = Spacings.S, Visibility = Visibility.Collapsed };
        panel.Children.Add(progress);
        panel.Children.Add(this.exportBar);
        this.cancelExport.Click += (_, _) =>
        {
            // Disabling the button stops repeated clicks; SaveAllAsync re-enables it at the start
            // of the next export.
            this.cancelExport.IsEnabled = false;
            this.exportCancellation?.Cancel();
        };
        this.ExportProgress = panel;
    }

    internal FrameworkElement ExportProgress { get; }

    internal void CancelExport()
    {
        this.closed = true;
        this.exportCancellation?.Cancel();
    }

    internal void UpdateAvailability(bool hasRows)
    {
        this.hasRows = hasRows;
        foreach (Control control in this.pageControls)
        {
            // Page controls follow hasRows directly, even while busy; the panel-level IsEnabled
            // below covers busy and closed.
            control.IsEnabled = hasRows;
        }

        // Example: no rows but a run exists gives an enabled toolbar with its page items disabled,
        // leaving only Save all usable.
        this.IsEnabled = !this.closed && !this.busy && (hasRows || this.captureRun() is not null);
    }

    /// <summary>
    /// The main button always runs the action as CSV, and the drop-down offers every format. Both
    /// go through RunAsync. Save all items call SaveAllAsync directly instead.
    /// </summary>
    private FrameworkElement CreateSplitButton(ImageMoniker icon, string action, Func<FetchXmlResultExport, ExportChoice, Task> execute, bool includeFullExport = false)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 0) };
        Button button = EditorToolbarButton.IconButton();
        button.Margin = new Thickness(0);
        button.CornerRadius = new CornerRadius(4, 0, 0, 4);
        EditorToolbarButton.SetIconButtonAction(button, icon, $"{action} current page as CSV");
        button.Click += async (_, _) => await this.RunAsync(action, Csv, execute);
        this.pageControls.Add(button);

        ContextMenu menu = new();
        foreach (ExportChoice choice in Choices)
        {
            MenuItem item = new() { Header = choice.Label };
            item.Click += async (_, _) => await this.RunAsync(action, choice, execute);
            menu.Items.Add(item);
            this.pageControls.Add(item);
        }
        if (includeFullExport)
        {
            menu.Items.Add(new Separator());
            MenuItem allMenu = new() { Header = "Save all results" };
            foreach (ExportChoice choice in Choices)
            {
                MenuItem item = new() { Header = $"{choice.Label}…" };
                item.Click += async (_, _) => await this.SaveAllAsync(choice);
                allMenu.Items.Add(item);
            }
            menu.Items.Add(allMenu);
        }
        string dropTooltip = includeFullExport ? "Save page or all results" : "Copy current page in another format";
        DropDownButton drop = new()
        {
            DropDown = menu,
            Kind = ButtonKind.Subtle,
            ShowDropDownGlyph = true,
            Width = 18,
            MinWidth = 0,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(0, 4, 4, 0),
            ToolTip = dropTooltip,
        };
        AutomationProperties.SetName(drop, dropTooltip);
        // The Copy drop-down holds only page items, so it is disabled with them. The Save
        // drop-down stays enabled because of Save all.
        if (!includeFullExport)
        {
            this.pageControls.Add(drop);
        }

        panel.Children.Add(button);
        panel.Children.Add(drop);
        return panel;
    }

    /// <summary>
    /// Refuses while closed or busy, takes one snapshot, and holds busy for the whole execute. It
    /// turns failures into an error box titled with the action.
    /// </summary>
    private async Task RunAsync(string action, ExportChoice choice, Func<FetchXmlResultExport, ExportChoice, Task> execute)
    {
        if (this.closed || this.busy)
        {
            return;
        }
        FetchXmlResultExport result = this.capture();
        if (result is null)
        {
            return;
        }

        this.busy = true;
        this.UpdateAvailability(this.hasRows);
        try
        {
            await execute(result, choice);
        }
        catch (ExternalException) when (action == "Copy")
        {
            await VS.MessageBox.ShowErrorAsync("Copy FetchXML results", "The clipboard is unavailable. Try copying the results again.");
        }
        catch (Exception ex)
        {
            await VS.MessageBox.ShowErrorAsync($"{action} FetchXML results", ex.Message);
        }
        finally
        {
            this.busy = false;
            this.UpdateAvailability(this.hasRows);
        }
    }

    private static async Task CopyAsync(FetchXmlResultExport result, ExportChoice choice)
    {
        // Formatting runs on a worker thread. Clipboard.SetText then runs after the await, back on
        // the calling UI context.
        Clipboard.SetText(await Task.Run(() => result.GetText(choice.Format)));
        await VS.StatusBar.ShowMessageAsync($"FetchXML results copied as {choice.Label}.");
    }

    private async Task SaveAsync(FetchXmlResultExport result, ExportChoice choice)
    {
        string destination = this.ChooseDestination(choice, false);
        // A null path means the dialog was dismissed, so the method returns without a status
        // message.
        if (destination is null)
        {
            return;
        }
        await Task.Run(() => result.Save(destination, choice.Format));
        await VS.StatusBar.ShowMessageAsync($"FetchXML page saved as {choice.Label}.");
    }

    /// <summary>
    /// Duplicates the guard and busy handling of RunAsync because it works on a run rather than a
    /// page snapshot.
    /// </summary>
    private async Task SaveAllAsync(ExportChoice choice)
    {
        if (this.closed || this.busy)
        {
            return;
        }
        FetchXmlRun run = this.captureRun();
        if (run is null)
        {
            return;
        }

        this.busy = true;
        this.UpdateAvailability(this.hasRows);
        try
        {
            string destination = this.ChooseDestination(choice, true);
            // Checked again because CancelExport may have been called while the modal dialog was
            // open.
            if (destination is null || this.closed)
            {
                return;
            }

            using CancellationTokenSource cancellation = new();
            // Published so the Cancel button and CancelExport can reach it. The finally below
            // clears it before the using disposes the source.
            this.exportCancellation = cancellation;
            this.exportLabel.Text = "Exporting FetchXML rows…";
            this.cancelExport.IsEnabled = true;
            this.ExportProgress.Visibility = Visibility.Visible;
            this.exportBar.IsRunning = true;
            // Created on the UI thread, so reports arrive there. The identity and closed checks
            // drop late reports from an export that has already finished.
            Progress<long> progress = new(rows =>
            {
                if (ReferenceEquals(this.exportCancellation, cancellation) && !this.closed)
                {
                    this.exportLabel.Text = $"{rows:N0} rows exported";
                }
            });
            try
            {
                bool saved = false;
                bool canceled = false;
                try
                {
                    // Wrapping in Task.Run keeps the synchronous start of the export off the UI
                    // thread.
                    await Task.Run(() => FetchXmlResultExport.SaveAllAsync(destination, choice.Format, run, progress, cancellation.Token));
                    // A close during the export counts as not saved, so no success message
                    // appears.
                    saved = !this.closed;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    canceled = true;
                }
                if (saved)
                {
                    await VS.StatusBar.ShowMessageAsync($"All FetchXML results saved as {choice.Label}.");
                }
                else if (canceled && !this.closed)
                {
                    await VS.StatusBar.ShowMessageAsync("FetchXML export canceled.");
                }
            }
            finally
            {
                this.exportCancellation = null;
                this.exportBar.IsRunning = false;
                this.ExportProgress.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // Once closed, errors are swallowed rather than shown.
            if (!this.closed)
            {
                await VS.MessageBox.ShowErrorAsync("Save all FetchXML results", ex.Message);
            }
        }
        finally
        {
            this.busy = false;
            this.UpdateAvailability(this.hasRows);
        }
    }

    private string ChooseDestination(ExportChoice choice, bool all)
    {
        SaveFileDialog dialog = new()
        {
            FileName = $"{this.fileName}{(all ? "-all" : "")}{choice.Extension}",
            DefaultExt = choice.Extension,
            AddExtension = true,
            Filter = $"{choice.Label} (*{choice.Extension})|*{choice.Extension}",
            Title = all ? "Save all FetchXML results" : "Save current FetchXML page",
        };
        // ShowDialog returns a nullable bool, and only true yields a path.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Shared by the main buttons as their default and listed first among the menu choices.
    /// </summary>
    private static readonly ExportChoice Csv = new(FetchXmlExportFormat.Csv, "CSV", ".csv");
    private static readonly ExportChoice[] Choices =
    [
        Csv,
        new(FetchXmlExportFormat.Json, "JSON", ".json"),
        new(FetchXmlExportFormat.Markdown, "Markdown", ".md"),
    ];

    private sealed record ExportChoice(FetchXmlExportFormat Format, string Label, string Extension);
}
