/*
 * Runs before the completion handler for a typed '=' or '>' in FetchXML documents. The rest of the
 * chain inserts the character first. If that character still sits right before the caret, the
 * handler asks FetchXmlAttributeQuotes or FetchXmlClosingTag for follow-up text and inserts it in
 * the same undo transaction as the keystroke. After adding quotes, it restarts completion between
 * them.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.FetchXml {
  /// <summary>
  /// Extends FetchXML editing so typing <c>=</c> inserts empty quotes and typing <c>&gt;</c>
  /// inserts a matching closing tag when the opening tag is otherwise complete.
  /// </summary>
  [Export(typeof(ICommandHandler))]
  [Name("FetchXmlAutoInsertCommand")]
  [Order(Before = "CompletionCommandHandler")]
  [ContentType("BraneNia.FetchXmlLsp")]
  [TextViewRole(PredefinedTextViewRoles.Document)]
  internal sealed class FetchXmlAutoInsertCommand : IChainedCommandHandler<TypeCharCommandArgs> {
		[Import]
		internal ITextBufferUndoManagerProvider UndoManagers { get; set; }

		[Import]
		internal IEditorOperationsFactoryService EditorOperations { get; set; }

    [Import]
    internal IAsyncCompletionBroker CompletionBroker { get; set; }

    public string DisplayName => "Complete FetchXML markup";

    public CommandState GetCommandState(TypeCharCommandArgs args, Func<CommandState> nextCommandHandler)
      => nextCommandHandler();

    public void ExecuteCommand(TypeCharCommandArgs args, Action nextCommandHandler, CommandExecutionContext executionContext) {
      var textView = args.TextView;
      var typedCharacter = args.TypedChar;
      // Other keys, selections, virtual space and views that forbid input pass straight through;
      // multiple carets block only the '=' case.
      if ((typedCharacter != '=' && typedCharacter != '>') || textView.TextBuffer != args.SubjectBuffer || textView.IsClosed || !textView.Selection.IsEmpty
        || textView.Caret.Position.VirtualBufferPosition.IsInVirtualSpace || (typedCharacter == '=' && textView.GetMultiSelectionBroker().HasMultipleSelections) || textView.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId)) {
        nextCommandHandler();
        return;
      }

      var insertionSnapshot = textView.TextSnapshot;
      var caret = textView.Caret.Position.BufferPosition.Position;
      // A '>' after '/' ends a self-closing tag, so nothing is added.
      if (typedCharacter == '>' && caret > 0 && insertionSnapshot[caret - 1] == '/') {
        nextCommandHandler();
        return;
      }

      // The transaction is opened before the chain runs, so the typed character and the follow-up
      // text undo as one step.
      using var undo = UndoManagers.GetTextBufferUndoManager(args.SubjectBuffer).TextBufferUndoHistory.CreateTransaction(DisplayName);
      // Positive tracking moves the point past text inserted at that spot, so it ends just after
      // the typed character.
      var typedPosition = insertionSnapshot.CreateTrackingPoint(caret, PointTrackingMode.Positive);

      nextCommandHandler();
      var contextSnapshot = textView.TextSnapshot;
      SnapshotPoint? attributeStart = null;

      // Only edit when the typed character is still present at its original position in the expected context.
      caret = typedPosition.GetPosition(contextSnapshot);
      // The snapshots differ only when the chain really changed the buffer; a swallowed keystroke
      // or a moved caret leaves the text untouched.
      if (!textView.IsClosed && contextSnapshot != insertionSnapshot && caret > 0 && contextSnapshot[caret - 1] == typedCharacter
        && textView.Caret.Position.BufferPosition.Position == caret) {
        var contextText = contextSnapshot.GetText();
        (string Text, int CursorOffset)? insertion;
        if (typedCharacter == '=')
          insertion = FetchXmlAttributeQuotes.GetInsertion(contextText, caret);
        else if (FetchXmlClosingTag.GetInsertion(contextText, caret) is string closingTag)
          insertion = (closingTag, 0);
        else
          insertion = null;

        if (insertion is (string Text, int CursorOffset)) {
          using var edit = args.SubjectBuffer.CreateEdit();
          if (edit.Insert(caret, Text)) {
            var editorOperations = EditorOperations.GetEditorOperations(textView);
            editorOperations.AddBeforeTextBufferChangePrimitive();
            var snapshotAfterEdit = edit.Apply();
            if (!edit.Canceled) {
              var insertedCursor = new SnapshotPoint(snapshotAfterEdit, caret + CursorOffset);
              textView.Caret.MoveTo(insertedCursor);
              editorOperations.AddAfterTextBufferChangePrimitive();
              if (typedCharacter == '=')
                attributeStart = insertedCursor;
            }
          }
        }
      }

      // The transaction completes even when nothing was added, keeping the keystroke as its own
      // undo step.
      undo.Complete();
      // Completion restarts only when quotes were inserted and the caret is still between them.
      if (attributeStart is SnapshotPoint caretAfterInsertion && !textView.IsClosed && textView.Caret.Position.BufferPosition == caretAfterInsertion) {
        // Any open session is dismissed first, so the new one starts at the caret inside the
        // quotes.
        var session = CompletionBroker.GetSession(textView);
        if (session != null && !session.IsDismissed)
          session.Dismiss();

        // The trigger names the snapshot from before the quotes and reports '"' as the typed
        // character.
        var trigger = new CompletionTrigger(CompletionTriggerReason.Insertion, contextSnapshot, '"');
        var cancellationToken = executionContext.OperationContext.UserCancellationToken;
        var created = CompletionBroker.TriggerCompletion(textView, trigger, caretAfterInsertion, cancellationToken);
        if (created == null)
          return;

        created.OpenOrUpdate(trigger, caretAfterInsertion, cancellationToken);
      }
    }
  }
}
