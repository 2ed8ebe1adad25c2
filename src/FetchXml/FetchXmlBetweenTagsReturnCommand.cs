/*
 * Handles Enter in FetchXML documents when the caret sits between the '>' and '<' of an empty
 * element. Instead of a plain line break, it opens an indented body line and moves the end tag to
 * its own line. Indent, tab and newline settings are read from the view and passed to
 * FetchXmlClosingTag.GetLineBreak, and the resulting edit is applied in one undo transaction.
 * Returning false lets the normal Enter handling run.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.FetchXml {
  /// <summary>
  /// Expands an empty element that receives a line break between its complete FetchXML start and end tags.
  /// </summary>
  [Export(typeof(ICommandHandler))]
  [Name("FetchXmlBetweenTagsReturnCommand")]
  [Order(After = "CompletionCommandHandler")]
  [ContentType("BraneNia.FetchXmlLsp")]
  [TextViewRole(PredefinedTextViewRoles.Document)]
  internal sealed class FetchXmlBetweenTagsReturnCommand : ICommandHandler<ReturnKeyCommandArgs>
  {
		[Import]
		internal ITextBufferUndoManagerProvider UndoManagers { get; set; }

		[Import]
		internal IEditorOperationsFactoryService EditorOperations { get; set; }

    public string DisplayName => "Insert FetchXML element body";

    public CommandState GetCommandState(ReturnKeyCommandArgs args) => CommandState.Unspecified;

    public bool ExecuteCommand(ReturnKeyCommandArgs args, CommandExecutionContext executionContext) {
      var textView = args.TextView;
      // Declines when the buffer is not the view's own, or when there is a selection, virtual
      // space, more than one caret or a view that forbids input.
      if (textView.IsClosed || textView.TextBuffer != args.SubjectBuffer || !textView.Selection.IsEmpty
        || textView.Caret.Position.VirtualBufferPosition.IsInVirtualSpace || textView.GetMultiSelectionBroker().HasMultipleSelections
        || textView.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId))
        return false;

      var caret = textView.Caret.Position.BufferPosition;
      var snapshot = caret.Snapshot;
      var position = caret.Position;
      // This cheap character check avoids parsing the whole document on most Enter presses.
      if (position == 0 || position == snapshot.Length || snapshot[position - 1] != '>' || snapshot[position] != '<')
        return false;

      var options = textView.Options;
      var newline = GetNewLine(caret.GetContainingLine(), options);
      // Sizes are clamped to at least 1 because GetLineBreak divides by tabSize and takes
      // remainders with it.
      var insertion = FetchXmlClosingTag.GetLineBreak(snapshot.GetText(), position, newline,
        Math.Max(1, options.GetIndentSize()), Math.Max(1, options.GetTabSize()), options.IsConvertTabsToSpacesEnabled());
      if (insertion is not (string lineBreakText, int newCaretOffset))
        return false;

      using var edit = args.SubjectBuffer.CreateEdit();
      if (!edit.Insert(position, lineBreakText))
        return false;

      using var undo = UndoManagers.GetTextBufferUndoManager(args.SubjectBuffer).TextBufferUndoHistory.CreateTransaction(DisplayName);
      var editorOperations = EditorOperations.GetEditorOperations(textView);
      // The before and after primitives around the change let undo and redo restore the caret
      // along with the text.
      editorOperations.AddBeforeTextBufferChangePrimitive();
      var insertedSnapshot = edit.Apply();
      if (edit.Canceled)
        return false;

      // Text was only inserted at the caret, so adding the offset to the old position finds the
      // end of the indented line in the new snapshot.
      textView.Caret.MoveTo(new SnapshotPoint(insertedSnapshot, position + newCaretOffset));
      editorOperations.AddAfterTextBufferChangePrimitive();
      undo.Complete();
      return true;
    }

    /// <summary>
    /// Prefers the current line's own break, then the previous line's, so new breaks match the
    /// file; otherwise the editor's configured newline is used.
    /// </summary>
    private static string GetNewLine(ITextSnapshotLine line, IEditorOptions options) {
      if (options.GetReplicateNewLineCharacter()) {
        if (line.LineBreakLength > 0)
          return line.GetLineBreakText();
        if (line.LineNumber > 0)
          return line.Snapshot.GetLineFromLineNumber(line.LineNumber - 1).GetLineBreakText();
      }
      return options.GetNewLineCharacter();
    }
  }
}
