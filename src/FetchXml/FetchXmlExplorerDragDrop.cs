/*
 * Handles drops of Dataverse Explorer items onto a FetchXML editor view. The exported provider
 * builds one Handler per view and gives it the imported undo, editor-operations and
 * language-client services. On a drop, the handler asks FetchXmlExplorerDropEdit to plan an edit
 * against the current snapshot text. If the plan also yields a target element with a name
 * attribute, the handler asks the language server for relationship routes in the background. It
 * then applies the only usable route, a route the user picks from a context menu, or the fallback
 * plan. Every edit goes through Apply, which runs only while the buffer is still at the snapshot
 * the plan was computed from.
 */
#nullable enable

using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using Community.VisualStudio.Toolkit;
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.DragDrop;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using StreamJsonRpc;
using ContextMenu = BraneNia.Shell.Controls.ContextMenu;
using MenuItem = BraneNia.Shell.Controls.MenuItem;
using TextBlock = BraneNia.Shell.Controls.TextBlock;

namespace BraneNia.FetchXml;

/// <summary>
/// Receives an item dragged from the Dataverse Explorer and inserts it into the FetchXML document.
/// </summary>
[Export(typeof(IDropHandlerProvider))]
[Name("FetchXmlExplorerDropHandlerProvider")]
[ContentType("BraneNia.FetchXmlLsp")]
[DropFormat("BraneNia.DataverseExplorer.FetchXml")]
[Order(Before = "DefaultTextDropHandler")]
internal sealed class FetchXmlExplorerDropHandlerProvider : IDropHandlerProvider
{
    class Handler : IDropHandler
    {
        private IWpfTextView view;
        private ITextBufferUndoManagerProvider undoManagers;
        private IEditorOperations operations;
        private FetchXmlLanguageClient languageClient;
        /// <summary>
        /// Joinable factory with its own task collection, used to start the relationship lookup
        /// without blocking the drop callback.
        /// </summary>
        private readonly JoinableTaskFactory tasks;
        public Handler(IWpfTextView view, ITextBufferUndoManagerProvider undoManagers,
            IEditorOperations operations,
            FetchXmlLanguageClient languageClient)
        {
            this.view = view;
            this.undoManagers = undoManagers;
            this.operations = operations;
            this.languageClient = languageClient;
            tasks = ThreadHelper.JoinableTaskContext.CreateFactory(
                ThreadHelper.JoinableTaskContext.CreateCollection());
        }

        /// <summary>
        /// A drop is allowed only while the view is open and accepts input, and only if the data
        /// carries the explorer format. HandleDataDropped checks this again because these
        /// conditions can change during a drag.
        /// </summary>
        public bool IsDropEnabled(DragDropInfo info) =>
            !view.IsClosed
            && !view.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId)
            && info.Data.GetDataPresent("BraneNia.DataverseExplorer.FetchXml", false);

        public DragDropPointerEffects HandleDragStarted(DragDropInfo info) =>
            HandleDraggingOver(info);

        /// <summary>
        /// Dragging leaves no state behind, so there is nothing to reset.
        /// </summary>
        public void HandleDragCanceled()
        {
        }

        public DragDropPointerEffects HandleDraggingOver(DragDropInfo info) => IsDropEnabled(info)
            ? DragDropPointerEffects.Copy
            : DragDropPointerEffects.None;

        public DragDropPointerEffects HandleDataDropped(DragDropInfo info)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleDataDropped));
            // When Read yields no item the drop is refused and the buffer is left untouched.
            if (!IsDropEnabled(info) || FetchXmlExplorerDragItem.Read(info.Data) is not { } item)
                return DragDropPointerEffects.None;

            var position = info.VirtualBufferPosition.Position;
            // Plan offsets are computed against this snapshot's text, so a position from an older
            // snapshot would put the edit in the wrong place.
            if (!ReferenceEquals(position.Snapshot, view.TextBuffer.CurrentSnapshot))
                return DragDropPointerEffects.None;

            var options = view.Options;
            var line = position.GetContainingLine();
            // Reuses the target line's own line break when the replicate option is on. A last line
            // with no break falls back to the configured newline.
            var newline = options.GetReplicateNewLineCharacter() && line.LineBreakLength > 0
                ? line.GetLineBreakText()
                : options.GetNewLineCharacter();
            // One indent level of spaces, at least one: an indent size of 0 still gives a single
            // space. Otherwise a tab is used.
            var indent = options.IsConvertTabsToSpacesEnabled()
                ? new string(' ', Math.Max(1, options.GetIndentSize()))
                : "\t";
            var source = position.Snapshot.GetText();
            var planned = FetchXmlExplorerDropEdit.Plan(
                source,
                position.Position,
                item,
                newline,
                indent,
                out var target);
            // A named target element means the drop needs a relationship lookup, and that name
            // becomes the parent table of the query.
            var parent = target?.GetAttribute("name")?.Value;
            if (parent is not null && target is not null)
            {
                // Copy is returned at once and the edit happens later, so the drop reports success
                // even if the lookup fails. FileAndForget reports failures under the given event
                // name.
                tasks.RunAsync(() => DropRelatedTableAsync(
                    position.Snapshot,
                    source,
                    target,
                    parent,
                    item.Table,
                    newline,
                    indent,
                    planned))
                    .FileAndForget("BraneNia/FetchXml/ExplorerDrop");
                return DragDropPointerEffects.Copy;
            }
            // With no target element, the plan is applied directly, and Copy is reported only if
            // the buffer actually changed.
            return planned is not null && Apply(position.Snapshot, planned)
                ? DragDropPointerEffects.Copy
                : DragDropPointerEffects.None;
        }

        private async Task DropRelatedTableAsync(
            ITextSnapshot snapshot,
            string source,
            IXmlElementSyntax target,
            string parent,
            string linked,
            string newline,
            string indent,
            FetchXmlExplorerDropEdit? fallback)
        {
            FetchXmlRelationshipChoice[]? choices;
            // The status bar, the language client and Apply are all used on the UI thread from
            // here on.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // If the server is not ready, nothing is inserted, not even the fallback plan.
            if (languageClient.ReadyConnection is not { } session)
            {
                await VS.StatusBar.ShowMessageAsync(
                    "Wait for the FetchXML language server to start, then drop again.");
                return;
            }
            try
            {
                // The request is limited to five seconds. A timeout surfaces as
                // OperationCanceledException and is caught below.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                choices = await session.Connection.InvokeWithParameterObjectAsync<FetchXmlRelationshipChoice[]?>(
                    "branenia/fetchxml/relationships",
                    new { parent, linked },
                    timeout.Token);
            }
            catch (Exception exception) when (exception
                is RemoteInvocationException
                or ConnectionLostException
                or OperationCanceledException)
            {
                // The error is shown only if the document is unchanged; otherwise the failure is
                // silent.
                if (IsCurrent(snapshot))
                    await VS.StatusBar.ShowMessageAsync(
                        "Could not load FetchXML relationships. Try the drop again.");
                return;
            }
            // Results are discarded if the document changed, the view closed or the connection was
            // replaced while waiting.
            if (!IsCurrent(snapshot) || languageClient.ReadyConnection != session)
                return;
            if (choices is null)
            {
                await VS.StatusBar.ShowMessageAsync(
                    "FetchXML relationship metadata is unavailable for the selected environment.");
                return;
            }
            // One malformed route rejects the whole answer rather than showing a partial menu.
            if (choices.Any(choice => choice is null
                || string.IsNullOrWhiteSpace(choice.Label)
                || !FetchXmlExplorerDropEdit.IsValidRelationship(choice.Link)))
            {
                await VS.StatusBar.ShowMessageAsync(
                    "The FetchXML language server returned incomplete relationship data.");
                return;
            }
            // An empty but valid answer inserts the plain plan when there is one; otherwise it
            // reports that no relationship was found.
            if (choices.Length == 0)
            {
                if (fallback is not null)
                    Apply(snapshot, fallback);
                else
                    await VS.StatusBar.ShowMessageAsync(
                        $"No relationship found between {parent} and {linked}.");
                return;
            }
            // Each route is planned against the original source and target. Routes whose plan is
            // null are dropped, so the menu can have fewer entries than the server returned.
            var choicePlans = choices
                .Select(choice => (choice.Label, Plan: FetchXmlExplorerDropEdit.PlanRelationship(
                    source,
                    target,
                    choice.Link,
                    newline,
                    indent)))
                .Where(choice => choice.Plan is not null)
                .ToArray();
            // Exactly one usable route is applied without asking. With no usable routes, nothing
            // happens.
            if (choicePlans is [{ } only] && only.Plan is { } selected)
                Apply(snapshot, selected);
            else if (choicePlans.Length > 1)
            {
                var menu = new ContextMenu
                {
                    PlacementTarget = view.VisualElement,
                    Placement = PlacementMode.MousePoint,
                };
                foreach (var choice in choicePlans)
                {
                    var item = new MenuItem
                    {
                        Header = new TextBlock { Text = choice.Label },
                    };
                    // A menu item can be clicked after further edits, so the snapshot and
                    // connection are checked again before applying.
                    item.Click += (_, _) =>
                    {
                        if (IsCurrent(snapshot) && languageClient.ReadyConnection == session)
                            Apply(snapshot, choice.Plan!);
                    };
                    menu.Items.Add(item);
                }
                menu.IsOpen = true;
            }
        }

        /// <summary>
        /// Returns true only when the planned text really changed the buffer.
        /// </summary>
        private bool Apply(ITextSnapshot original, FetchXmlExplorerDropEdit planned)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Apply));
            if (!IsCurrent(original))
                return false;
            // Complete runs only on success, so every early return disposes the transaction
            // without recording an undo step.
            using var transaction = undoManagers
                .GetTextBufferUndoManager(view.TextBuffer)
                .TextBufferUndoHistory
                .CreateTransaction("Insert Dataverse item");
            using var edit = view.TextBuffer.CreateEdit();
            // A failed Replace, or a replacement identical to the existing text, leaves the buffer
            // unchanged.
            if (!edit.Replace(planned.Start, planned.Length, planned.Text) || !edit.HasEffectiveChanges)
                return false;
            // The before and after primitives record the caret in the undo history, so undo and
            // redo restore it around this edit.
            operations.AddBeforeTextBufferChangePrimitive();
            var result = edit.Apply();
            if (edit.Canceled)
                return false;
            view.Selection.Clear();
            // The caret is placed relative to the new snapshot: for example, Start 120 with
            // CaretOffset 15 puts it at 135.
            view.Caret.MoveTo(
                new SnapshotPoint(result, planned.Start + planned.CaretOffset));
            view.Caret.EnsureVisible();
            operations.AddAfterTextBufferChangePrimitive();
            transaction.Complete();
            return true;
        }

        /// <summary>
        /// Any edit produces a new snapshot instance, so any change since planning makes this
        /// false.
        /// </summary>
        private bool IsCurrent(ITextSnapshot snapshot) =>
            !view.IsClosed
            && ReferenceEquals(view.TextBuffer.CurrentSnapshot, snapshot)
            && !view.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId);
    }

    /// <summary>
    /// MEF fills these in before GetAssociatedDropHandler is called; the null-forgiving uses below
    /// rely on that.
    /// </summary>
    [Import] internal ITextBufferUndoManagerProvider? UndoManagers { get; set; }
    [Import] internal IEditorOperationsFactoryService? EditorOperations { get; set; }
    [Import] internal FetchXmlLanguageClient? LanguageClient { get; set; }

    public IDropHandler GetAssociatedDropHandler(IWpfTextView view) =>
        new Handler(
            view,
            UndoManagers!,
            EditorOperations!.GetEditorOperations(view),
            LanguageClient!);
}
