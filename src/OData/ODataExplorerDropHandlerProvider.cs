/*
 * Handles drops of Dataverse explorer items onto a query editor. The provider creates one handler
 * per view. On a drop, the handler parses the buffer to find the request target under the pointer
 * and settles the simple cases itself. Otherwise it asks the language server's explorerDrop method
 * for candidate edits. A single candidate is applied at once and several are offered in a pointer
 * menu. Every change is checked against the snapshot taken at drop time and is applied as one
 * undoable step.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows;

using Community.VisualStudio.Toolkit;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.DragDrop;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.OData;

[Export(typeof(IDropHandlerProvider))]
[Name("ODataExplorerDropHandlerProvider")]
[ContentType("BraneNia.OData")]
[DropFormat("BraneNia.DataverseExplorer.OData")]
[Order(Before = "DefaultTextDropHandler")]
internal sealed class ODataExplorerDropHandlerProvider : IDropHandlerProvider
{
   [Import] internal ODataRunClient Client { get; set; }
   [Import] internal ITextBufferUndoManagerProvider UndoManagers { get; set; }
   [Import] internal IEditorOperationsFactoryService EditorOperations { get; set; }

   public IDropHandler GetAssociatedDropHandler(IWpfTextView view) =>
      new Handler(view, Client, UndoManagers, EditorOperations.GetEditorOperations(view));

   internal static SnapshotPoint? MapTargetOffset(ITextSnapshot snapshot, ODataTargetPart[] parts, int offset)
   {
      foreach (var part in parts)
      {
         // The end bound is inclusive, so an offset just past a part's last character still maps
         // and can append to that part.
         if (offset < part.Offset || offset > part.Offset + part.Length) continue;

         var line = snapshot.GetLineFromLineNumber(part.Line);
         var column = part.Column + (offset - part.Offset);
         if (column >= 0 && column <= line.Length) return line.Start + column;
      }

      return null;
   }

   private sealed class Handler : IDropHandler
   {
      private readonly IWpfTextView view;
      private readonly ODataRunClient client;
      private readonly ITextBufferUndoManagerProvider undoManagers;
      private readonly IEditorOperations operations;
      private readonly JoinableTaskFactory tasks;

      public Handler(
         IWpfTextView view,
         ODataRunClient client,
         ITextBufferUndoManagerProvider undoManagers,
         IEditorOperations operations)
      {
         this.view = view;
         this.client = client;
         this.undoManagers = undoManagers;
         this.operations = operations;

         // A separate factory over its own collection tracks the fire-and-forget drop tasks
         // started by this handler.
         tasks = ThreadHelper.JoinableTaskContext.CreateFactory(
            ThreadHelper.JoinableTaskContext.CreateCollection());
      }

      /// <summary>
      /// HandleDataDropped checks this again because the view can close or become read-only while
      /// dragging.
      /// </summary>
      public bool IsDropEnabled(DragDropInfo info) =>
         !view.IsClosed && !view.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId) &&
         info.Data.GetDataPresent("BraneNia.DataverseExplorer.OData", false);

      public DragDropPointerEffects HandleDragStarted(DragDropInfo info) => HandleDraggingOver(info);
      public void HandleDragCanceled() { }

      public DragDropPointerEffects HandleDraggingOver(DragDropInfo info)
      {
         if (!IsDropEnabled(info)) return DragDropPointerEffects.None;

         return DragDropPointerEffects.Copy;
      }

      public DragDropPointerEffects HandleDataDropped(DragDropInfo info)
      {
         ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleDataDropped));
         if (!IsDropEnabled(info)) return DragDropPointerEffects.None;

         var item = ExplorerODataDragItem.Read(info.Data);
         if (item is null) return DragDropPointerEffects.None;

         var point = info.VirtualBufferPosition.Position;
         // A position from an older snapshot is not valid in the current buffer, so the drop is
         // refused.
         if (point.Snapshot != view.TextSnapshot) return DragDropPointerEffects.None;

         // Holding Shift while dropping a relationship sets navigate, which is sent to the server
         // and selects the status hint when no edit comes back.
         var navigate = item.Relationship is not null &&
            (info.KeyStates & DragDropKeyStates.ShiftKey) != 0;
         // Copy is returned at once and the work continues asynchronously; failures are filed
         // instead of being thrown back to the drag-drop caller.
         tasks.RunAsync(() => DropAsync(point, item, navigate)).FileAndForget("BraneNia/OData/ExplorerDrop");
         return DragDropPointerEffects.Copy;
      }

      private async Task DropAsync(SnapshotPoint point, ExplorerODataDragItem item, bool navigate)
      {
         ODataExplorerDropEdit[] edits = null;
         await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
         var snapshot = point.Snapshot;
         var line = point.GetContainingLine();
         var text = snapshot.GetText();
         var column = point.Position - line.Start.Position;
         string target = null;
         string method = null;
         var parts = Array.Empty<ODataTargetPart>();
         var part = default(ODataTargetPart);
         // The callback runs for each target. It keeps the first part on the drop line whose span,
         // extended by its trailing whitespace, contains the drop column. For example, Column 4,
         // Length 10 and TrailingWhitespace 2 accept columns 4 through 16.
         var document = ODataDocument.Parse(text, targetApi: (lineNumber, requestMethod, value, targetParts) =>
         {
            foreach (var candidate in targetParts)
            {
               if (candidate.Line != line.LineNumber) continue;
               if (column < candidate.Column || column > candidate.Column + candidate.Length + candidate.TrailingWhitespace) continue;
               target = value;
               method = requestMethod;
               parts = targetParts;
               part = candidate;
               return;
            }
         });

         // Relationships are only accepted inside a GET request whose path goes beyond the bare
         // root.
         if (item.Relationship is not null) if (target is null || target == "/" || method != "GET") return;
         // A key dropped outside any target starts a new request with a synthesized "/EntitySet"
         // target, but only on a blank line.
         var newKeyRequest = item.KeyColumns is not null && target is null;
         if (newKeyRequest)
         {
            if (!string.IsNullOrWhiteSpace(line.GetText())) return;
            target = "/" + item.EntitySet;
         }
         // Inside an existing request, keys are only accepted for methods that address a single
         // row.
         if (item.KeyColumns is not null && !newKeyRequest && method is not ("GET" or "PATCH" or "DELETE" or "PUT" or "HEAD")) return;

         if (target is null)
         {
            // A table dropped on a blank line outside any request becomes a new GET request;
            // anything else outside a target is inserted as plain text.
            if (item.Column is null && string.IsNullOrWhiteSpace(line.GetText()))
            {
               if (TryCreateRequest(document, line, item.EntitySet, out var requestText)) ApplyEdit(line.Start, line.Length, requestText);
               return;
            }

            ApplyEdit(point, 0, item.PlainText);
            return;
         }

         // A table dropped on a bare root path is appended directly after that path part.
         if (target == "/" && item.Column is null && item.KeyColumns is null)
         {
            ApplyEdit(line.Start + part.Column + part.Length, 0, item.EntitySet);
            return;
         }

         // A column dropped into a non-GET target without a query string is inserted as plain
         // text, and a table dropped into such a target is ignored.
         if (item.Column is not null && method != "GET" && target.IndexOf('?') < 0)
         {
            ApplyEdit(point, 0, item.PlainText);
            return;
         }
         if (item.Column is null && item.KeyColumns is null && method != "GET") return;

         var session = ODataBufferSession.Get(view.TextBuffer);
         var context = session?.GetExecutionDocument(text);
         var connection = client.Connection;
         if (connection is null)
         {
            await VS.StatusBar.ShowMessageAsync("Wait for the OData language server to start, then drop again.");
            return;
         }

         // The offset is measured in target text. The drop column is capped at the part's end, so
         // a drop in trailing whitespace maps to that end. For example, Offset 8, Column 4, Length
         // 6 and a drop at column 12 give 8 + min(6, 8) = 14.
         var offset = newKeyRequest ? target.Length : part.Offset + Math.Min(part.Length, column - part.Column);
         var request = new ODataExplorerDrop(target, offset, item.EntitySet, item.Column, context?.OrganizationUrl, method == "GET", item.Relationship, navigate, item.KeyColumns);
         // Checked after the server reply and again when a menu item is chosen. It makes sure the
         // view is open and unedited and that the execution context is still current.
         bool InputCurrent() => !view.IsClosed && view.TextSnapshot == snapshot &&
            (context is null || session is not null && session.IsExecutionDocumentCurrent(context));
         try
         {
            // A five-second timeout stops a slow server from leaving the drop pending. A timeout,
            // a remote error or a lost connection all end with a status message.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            edits = await ODataRunClient.CallAsync<ODataExplorerDropEdit[]>(connection, "explorerDrop", request, timeout.Token);
         }
         catch (Exception exception) when (exception is StreamJsonRpc.RemoteInvocationException ||
            exception is StreamJsonRpc.ConnectionLostException || exception is OperationCanceledException)
         {
            await VS.StatusBar.ShowMessageAsync("The OData language server could not process the drop. Try again.");
            return;
         }

         if (!InputCurrent()) return;

         // Candidates lacking text or a label are dropped, so an all-invalid reply becomes an
         // empty array and falls through to the status messages.
         if (edits is not null)
            edits = Array.FindAll(edits, candidate => candidate is not null && candidate.Text is not null && candidate.Label is not null);
         if (edits is null && item.Relationship is null && item.KeyColumns is null)
         {
            ApplyEdit(point, 0, item.PlainText);
         }
         else if (edits is { Length: 1 } && edits[0] is { } single)
            Insert(single);
         else if (edits is { Length: > 1 })
         {
            // The menu opens at the mouse pointer, and each entry applies its own edit only if
            // InputCurrent still holds.
            var menu = new BraneNia.Shell.Controls.ContextMenu { PlacementTarget = view.VisualElement, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            foreach (var candidate in edits)
            {
               var menuItem = new BraneNia.Shell.Controls.MenuItem { Header = candidate.Label };
               menuItem.Click += (_, _) => Insert(candidate);
               menu.Items.Add(menuItem);
            }
            menu.IsOpen = true;
         }
         else if (context?.OrganizationUrl is null)
            await VS.StatusBar.ShowMessageAsync("Select a Dataverse environment to drop into this query.");
         else if (navigate)
            await VS.StatusBar.ShowMessageAsync("Drop the relationship onto the URL path of a keyed row on either side of the relationship.");

         // For a new key request, only an edit appending to the end of the synthesized target is
         // accepted, and it replaces the blank line with a whole request. Otherwise the edit
         // offset is mapped back into the buffer. An edit with empty text only moves the caret
         // there.
         void Insert(ODataExplorerDropEdit edit)
         {
            if (!InputCurrent()) return;
            if (newKeyRequest)
            {
               if (edit.Offset != request.Target.Length || edit.Text.Length == 0 ||
                  !TryCreateRequest(document, line, request.Target.TrimStart('/') + edit.Text, out var replacement)) return;
               ApplyEdit(line.Start, line.Length, replacement);
               return;
            }
            var insertion = MapTargetOffset(snapshot, parts, edit.Offset);
            if (insertion is null) return;
            if (edit.Text.Length > 0)
            {
               ApplyEdit(insertion.Value, 0, edit.Text);
               return;
            }
            view.Selection.Clear();
            view.Caret.MoveTo(insertion.Value);
            view.Caret.EnsureVisible();
         }
      }

      /// <summary>
      /// Replaces text as one undo transaction and places the caret after the inserted text. It
      /// does nothing when the view is closed, the snapshot has moved on or input is prohibited.
      /// </summary>
      private void ApplyEdit(SnapshotPoint point, int length, string text)
      {
         ThreadHelper.ThrowIfNotOnUIThread(nameof(ApplyEdit));
         if (view.IsClosed || view.TextSnapshot != point.Snapshot || view.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId)) return;
         using var transaction = undoManagers.GetTextBufferUndoManager(view.TextBuffer).TextBufferUndoHistory.CreateTransaction("Insert Dataverse item");
         using var edit = view.TextBuffer.CreateEdit();
         // For a rejected or no-op edit the transaction is disposed without Complete, so nothing
         // is recorded in the undo history.
         if (!edit.Replace(point.Position, length, text) || !edit.HasEffectiveChanges) return;
         // The before and after primitives record the caret around the change so that undo and
         // redo restore it.
         operations.AddBeforeTextBufferChangePrimitive();
         var after = edit.Apply();
         if (edit.Canceled) return;
         view.Selection.Clear();
         view.Caret.MoveTo(new SnapshotPoint(after, point.Position + text.Length));
         operations.AddAfterTextBufferChangePrimitive();
         transaction.Complete();
      }

      /// <summary>
      /// Builds "GET /entitySet" for a blank line, adding a "###" separator when an existing
      /// request lies next to it. For example, a blank line above a request becomes "GET
      /// /accounts", a line break and "###". It returns false, and nothing is inserted, when that
      /// would split a request.
      /// </summary>
      private static bool TryCreateRequest(ODataDocument document, Microsoft.VisualStudio.Text.ITextSnapshotLine line, string entitySet, out string text)
      {
         var snapshot = line.Snapshot;
         var lineBreak = line.GetLineBreakText();
         // The last line has no line break, so the platform newline is used instead.
         if (lineBreak.Length == 0) lineBreak = Environment.NewLine;
         text = "GET /" + entitySet;
         var request = document.FindRequestAtLine(line.LineNumber);
         if (request is null) return true;

         // The blank line lies in the leading lines of a request below it. A non-heading comment
         // between the request's start and this line belongs to that request, so the insertion is
         // refused.
         if (request.Line > line.LineNumber)
         {
            for (var lineNumber = request.StartLine; lineNumber < line.LineNumber; lineNumber++)
            {
               var existing = snapshot.GetLineFromLineNumber(lineNumber).GetText().Trim();
               if (ODataSyntax.IsComment(existing) && !ODataSyntax.IsHeading(existing)) return false;
            }

            text += lineBreak + "###";
            return true;
         }

         // Below a request, every remaining line up to its end must be blank so that the separator
         // does not cut the request's body.
         for (var lineNumber = line.LineNumber + 1; lineNumber < request.EndLine; lineNumber++) if (!string.IsNullOrWhiteSpace(snapshot.GetLineFromLineNumber(lineNumber).GetText())) return false;

         text = "###" + lineBreak + text;
         return true;
      }
   }
}
