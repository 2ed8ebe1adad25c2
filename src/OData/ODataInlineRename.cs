/*
 * Provides inline renaming of symbols in editor views of the BraneNia.OData content type. The
 * rename command asks ODataRename.Find for the symbol under the caret, turns its occurrences into
 * buffer spans and opens a Session popup whose TextBox holds the new name. While a Session is
 * stored in the view's property bag under typeof(Session), this handler claims editor key commands
 * and replays them on that TextBox instead of the document. Enter applies the name to every
 * occurrence as one undoable edit, and Escape discards it. A buffer change, closing the view or
 * the popup closing all end the session through Finish.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;

namespace BraneNia.OData
{
	/// <summary>
	/// Ordering ahead of the completion handler lets this handler see Return, Escape and typed
	/// characters first while a rename box is open.
	/// </summary>
	[Export(typeof(ICommandHandler))]
	[Microsoft.VisualStudio.Utilities.Name("ODataInlineRename")]
	[Microsoft.VisualStudio.Utilities.Order(Before = "CompletionCommandHandler")]
	[Microsoft.VisualStudio.Utilities.ContentType("BraneNia.OData")]
	[Microsoft.VisualStudio.Text.Editor.TextViewRole(PredefinedTextViewRoles.Document)]
	internal sealed class ODataInlineRename :
		ICommandHandler<RenameCommandArgs>,
		ICommandHandler<ReturnKeyCommandArgs>,
		ICommandHandler<EscapeKeyCommandArgs>,
		ICommandHandler<BackspaceKeyCommandArgs>,
		ICommandHandler<DeleteKeyCommandArgs>,
		ICommandHandler<TypeCharCommandArgs>,
		ICommandHandler<LeftKeyCommandArgs>,
		ICommandHandler<RightKeyCommandArgs>,
		ICommandHandler<LineStartCommandArgs>,
		ICommandHandler<LineEndCommandArgs>,
		ICommandHandler<LineStartExtendCommandArgs>,
		ICommandHandler<LineEndExtendCommandArgs>
	{
		[Import]
		internal ITextBufferUndoManagerProvider UndoManagers { get; set; }

		[Import]
		internal IEditorOperationsFactoryService EditorOperations { get; set; }

		[Import]
		internal IAsyncCompletionBroker CompletionBroker { get; set; }

		public string DisplayName => "Rename OData symbol";

		/// <summary>
		/// Rename is offered only when the view is WPF-based and its own buffer is the subject
		/// buffer; Unspecified leaves the command to other handlers.
		/// </summary>
		public CommandState GetCommandState(RenameCommandArgs args)
		{
			if (!(args.TextView is IWpfTextView view) || view.TextBuffer != args.SubjectBuffer)
			{
				return CommandState.Unspecified;
			}

			return CommandState.Available;
		}

		public bool ExecuteCommand(RenameCommandArgs args, CommandExecutionContext context)
		{
			if (!(args.TextView is IWpfTextView view) || view.TextBuffer != args.SubjectBuffer)
			{
				return false;
			}

			// A second rename request while a box is already open is swallowed rather than
			// stacking another popup.
			if (view.Properties.ContainsProperty(typeof(Session)))
			{
				return true;
			}

			ITextSnapshot snapshot = view.TextSnapshot;
			SnapshotPoint caret = view.Caret.Position.BufferPosition;
			// A caret on an older snapshot than the view's would give positions that no longer
			// match the text, so the command gives up.
			if (caret.Snapshot != snapshot)
			{
				return false;
			}

			ITextSnapshotLine line = caret.GetContainingLine();
			// Find gets the whole text, a zero-based line number and a column measured from the
			// line start; for example, a caret at position 57 on a line starting at 50 gives
			// column 7.
			ODataRename rename = ODataRename.Find(snapshot.GetText(), line.LineNumber, caret.Position - line.Start.Position);
			if (rename is null)
			{
				return false;
			}

			// Each occurrence becomes a span of its name's length from line start plus column; for
			// example, line start 120, column 4 and name "Orders" give the span 124 to 130.
			SnapshotSpan[] spans = rename.Occurrences
				.Select(occurrence => new SnapshotSpan(snapshot.GetLineFromLineNumber(occurrence.Line).Start + occurrence.Column, occurrence.Name.Length))
				.ToArray();
			// If any occurrence lies in read-only text, no session opens.
			if (spans.Any(span => args.SubjectBuffer.IsReadOnly(span.Span)))
			{
				return false;
			}

			// The popup is placed under the first character of the active occurrence; the caret is
			// scrolled into view before character bounds are read from the formatted lines.
			SnapshotPoint nameStart = snapshot.GetLineFromLineNumber(rename.Active.Line).Start + rename.Active.Column;
			view.Caret.EnsureVisible();
			TextBounds bounds = view.TextViewLines.GetCharacterBounds(nameStart);
			ITextUndoHistory history = UndoManagers.GetTextBufferUndoManager(args.SubjectBuffer).TextBufferUndoHistory;

			// An open completion session is dismissed so its popup does not compete for the keys
			// the rename box needs.
			CompletionBroker.GetSession(view)?.Dismiss();
			// Offsets are made relative to the viewport because the popup is placed relative to
			// the view's visual element.
			new Session(
				view,
				rename,
				spans,
				bounds.Left - view.ViewportLeft,
				bounds.Bottom - view.ViewportTop,
				history,
				EditorOperations.GetEditorOperations(view)).Open();
			return true;
		}

		/// <summary>
		/// Every key command below is claimed only while a session is active; otherwise Unspecified
		/// lets the editor handle it normally.
		/// </summary>
		public CommandState GetCommandState(ReturnKeyCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(EscapeKeyCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public bool ExecuteCommand(ReturnKeyCommandArgs args, CommandExecutionContext context)
		{
			return EndSession(args.TextView, commit: true);
		}

		public bool ExecuteCommand(EscapeKeyCommandArgs args, CommandExecutionContext context)
		{
			return EndSession(args.TextView, commit: false);
		}

		public CommandState GetCommandState(BackspaceKeyCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(DeleteKeyCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(TypeCharCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		/// <summary>
		/// Backspace and Delete run as WPF editing commands on the TextBox, so they act on its
		/// selection exactly as in any text box.
		/// </summary>
		public bool ExecuteCommand(BackspaceKeyCommandArgs args, CommandExecutionContext context)
		{
			return EditInput(args.TextView, input => EditingCommands.Backspace.Execute(null, input));
		}

		public bool ExecuteCommand(DeleteKeyCommandArgs args, CommandExecutionContext context)
		{
			return EditInput(args.TextView, input => EditingCommands.Delete.Execute(null, input));
		}

		public bool ExecuteCommand(TypeCharCommandArgs args, CommandExecutionContext context)
		{
			// The typed character replaces the current selection and the caret lands after it; for
			// example, with "Orders" fully selected, typing C leaves "C" with the caret at 1.
			return EditInput(args.TextView, input =>
			{
				int position = input.SelectionStart;
				input.SelectedText = args.TypedChar.ToString();
				input.Select(position + 1, 0);
			});
		}

		public CommandState GetCommandState(LeftKeyCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(RightKeyCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(LineStartCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(LineEndCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(LineStartExtendCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public CommandState GetCommandState(LineEndExtendCommandArgs args)
		{
			return StateForSession(args.TextView);
		}

		public bool ExecuteCommand(LeftKeyCommandArgs args, CommandExecutionContext context)
		{
			return NavigateInput(args.TextView, Key.Left);
		}

		public bool ExecuteCommand(RightKeyCommandArgs args, CommandExecutionContext context)
		{
			return NavigateInput(args.TextView, Key.Right);
		}

		public bool ExecuteCommand(LineStartCommandArgs args, CommandExecutionContext context)
		{
			return NavigateInput(args.TextView, Key.Home);
		}

		public bool ExecuteCommand(LineEndCommandArgs args, CommandExecutionContext context)
		{
			return NavigateInput(args.TextView, Key.End);
		}

		public bool ExecuteCommand(LineStartExtendCommandArgs args, CommandExecutionContext context)
		{
			return NavigateInput(args.TextView, Key.Home, extend: true);
		}

		public bool ExecuteCommand(LineEndExtendCommandArgs args, CommandExecutionContext context)
		{
			return NavigateInput(args.TextView, Key.End, extend: true);
		}

		/// <summary>
		/// Maps a key and the live modifier state to a WPF editing command: Shift or extend picks
		/// the Select variant, Control picks by-word movement, and Up or Down act as line start or
		/// end. Any other key yields no command and returns false, so the key stays unhandled.
		/// </summary>
		private static bool NavigateInput(ITextView view, Key key, bool extend = false)
		{
			ModifierKeys modifiers = Keyboard.Modifiers;
			bool extendSelection = extend || modifiers.HasFlag(ModifierKeys.Shift);
			bool word = modifiers.HasFlag(ModifierKeys.Control);
			RoutedUICommand command =
				key == Key.Left ? (extendSelection ? (word ? EditingCommands.SelectLeftByWord : EditingCommands.SelectLeftByCharacter) : (word ? EditingCommands.MoveLeftByWord : EditingCommands.MoveLeftByCharacter)) :
				key == Key.Right ? (extendSelection ? (word ? EditingCommands.SelectRightByWord : EditingCommands.SelectRightByCharacter) : (word ? EditingCommands.MoveRightByWord : EditingCommands.MoveRightByCharacter)) :
				key == Key.Home || key == Key.Up ? (extendSelection ? EditingCommands.SelectToLineStart : EditingCommands.MoveToLineStart) :
				key == Key.End || key == Key.Down ? (extendSelection ? EditingCommands.SelectToLineEnd : EditingCommands.MoveToLineEnd) :
				null;
			return !(command is null) && EditInput(view, input => command.Execute(null, input));
		}

		internal static bool IsActive(ITextView view)
		{
			return view.Properties.ContainsProperty(typeof(Session));
		}

		/// <summary>
		/// Returns false when no session exists, so the command falls through to the editor.
		/// </summary>
		private static bool EditInput(ITextView view, Action<TextBox> edit)
		{
			if (!view.Properties.TryGetProperty(typeof(Session), out Session session))
			{
				return false;
			}

			session.EditInput(edit);
			return true;
		}

		private static CommandState StateForSession(ITextView view)
		{
			return IsActive(view) ? CommandState.Available : CommandState.Unspecified;
		}

		/// <summary>
		/// Returns false without a session so Return and Escape keep their normal editor meaning.
		/// </summary>
		private static bool EndSession(ITextView view, bool commit)
		{
			if (!view.Properties.TryGetProperty(typeof(Session), out Session session))
			{
				return false;
			}

			session.EndFromKeyboard(commit);
			return true;
		}

		// The inline editor: a popup over the symbol holding the new name,
		// renaming every occurrence as one edit.
		private sealed class Session
		{
			private readonly IWpfTextView view;
			private readonly ODataRename rename;
			/// <summary>
			/// Tracking spans let the occurrences be located in whatever snapshot is current at
			/// commit time.
			/// </summary>
			private readonly ITrackingSpan[] spans;
			private readonly ITextUndoHistory history;
			private readonly IEditorOperations operations;
			private readonly TextBox input = new TextBox { MinWidth = 160, MaxWidth = 360 };
			private readonly TextBlock message = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
			private readonly Popup popup;
			/// <summary>
			/// The delegate is kept in a field so Finish can remove the same instance from the view
			/// that Open added it to.
			/// </summary>
			private readonly KeyEventHandler keyHandler;
			/// <summary>
			/// Set once by Finish; every handler checks it so that late events after closing do
			/// nothing.
			/// </summary>
			private bool finished;

			public Session(IWpfTextView view, ODataRename rename, SnapshotSpan[] source, double left, double top, ITextUndoHistory history, IEditorOperations operations)
			{
				this.view = view;
				this.rename = rename;
				this.history = history;
				this.operations = operations;
				// EdgeExclusive keeps text inserted right at an occurrence's edges from being
				// absorbed into that span.
				spans = source.Select(span => span.Snapshot.CreateTrackingSpan(span.Span, SpanTrackingMode.EdgeExclusive)).ToArray();

				input.Text = rename.Active.Name;
				message.Text = "Enter to rename · Esc to cancel";

				StackPanel content = new StackPanel { Margin = new Thickness(8), Children = { input, message } };
				Border surface = new Border { Child = content, BorderThickness = new Thickness(1) };
				// Resource references make the popup follow the current Visual Studio theme
				// colors.
				surface.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
				surface.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
				message.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

				// With StaysOpen false, a click outside closes the popup, and its Closed handler
				// then finishes the session without applying the name.
				popup = new Popup
				{
					Placement = PlacementMode.Relative,
					PlacementTarget = view.VisualElement,
					HorizontalOffset = left,
					VerticalOffset = top,
					StaysOpen = false,
					Child = surface,
				};

				input.TextChanged += NameChanged;
				keyHandler = KeyDown;
				// handledEventsToo lets Return and Escape reach KeyDown even after the TextBox has
				// marked them handled.
				surface.AddHandler(UIElement.PreviewKeyDownEvent, keyHandler, handledEventsToo: true);
				popup.Opened += (_, _) => { Keyboard.Focus(input); input.SelectAll(); };
				popup.Closed += (_, _) => Finish();
				view.Closed += ViewClosed;
				view.TextBuffer.Changed += BufferChanged;
			}

			public void Open()
			{
				// The property is added before the popup opens so the command handlers already
				// treat the view as renaming when the first key arrives.
				view.Properties.AddProperty(typeof(Session), this);
				view.VisualElement.AddHandler(UIElement.PreviewKeyDownEvent, keyHandler, handledEventsToo: true);
				popup.IsOpen = true;
			}

			public void EditInput(Action<TextBox> edit)
			{
				// Focus moves to the TextBox first so editing commands executed on it behave as if
				// typed there.
				Keyboard.Focus(input);
				edit(input);
			}

			private void NameChanged(object sender, TextChangedEventArgs args)
			{
				if (finished)
				{
					return;
				}

				// Validate returns null for an acceptable name, which restores the hint; otherwise
				// its text is shown as the error.
				message.Text = rename.Validate(input.Text) ?? "Enter to rename · Esc to cancel";
			}

			private void KeyDown(object sender, KeyEventArgs args)
			{
				if (finished)
				{
					return;
				}

				switch (args.Key)
				{
					case Key.Return:
						args.Handled = true;
						EndFromKeyboard(commit: true);
						return;
					case Key.Escape:
						args.Handled = true;
						EndFromKeyboard(commit: false);
						return;
				}

				// Keys reaching the view while the box lacks focus are mapped through
				// NavigateInput; for example, Up moves the box's caret to the start of the name.
				if (!input.IsKeyboardFocusWithin && ODataInlineRename.NavigateInput(view, args.Key))
				{
					args.Handled = true;
				}
			}

			/// <summary>
			/// An invalid name on commit leaves the box open; an unchanged name skips the edit; a
			/// failed ApplyRename keeps the box open with its message.
			/// </summary>
			public void EndFromKeyboard(bool commit)
			{
				if (finished)
				{
					return;
				}

				string name = this.input.Text;
				if (commit && rename.Validate(name) != null)
				{
					// Returning on an invalid name keeps the box editable.
					return;
				}

				if (commit && (name != rename.Active.Name))
				{
					if (!ApplyRename(name))
					{
						return;
					}
				}

				Finish();
				// Focus returns to the editor only if the view still exists.
				if (!view.IsClosed)
				{
					view.VisualElement.Focus();
				}
			}

			// Replaces every occurrence as one undoable edit.
			private bool ApplyRename(string name)
			{
				// Each tracking span is mapped into this snapshot, so earlier edits that shifted
				// the occurrences are accounted for.
				ITextSnapshot snapshot = view.TextBuffer.CurrentSnapshot;
				using (ITextEdit edit = view.TextBuffer.CreateEdit())
				{
					foreach (ITrackingSpan tracking in spans)
					{
						// Replace fails when the span is read-only; the whole edit is then
						// cancelled so no occurrence changes.
						if (!edit.Replace(tracking.GetSpan(snapshot).Span, name))
						{
							edit.Cancel();
							message.Text = "One or more occurrences are read-only.";
							return false;
						}
					}

					// The before and after primitives record caret and selection, so undo and redo
					// restore them along with the text.
					using (ITextUndoTransaction undo = history.CreateTransaction("Rename OData symbol"))
					{
						operations.AddBeforeTextBufferChangePrimitive();
						// The own edit must not trigger BufferChanged, which would finish the
						// session and close the box before a rejection message could be shown.
						view.TextBuffer.Changed -= BufferChanged;
						try
						{
							edit.Apply();
							// An edit can be cancelled during Apply; the undo transaction is then
							// cancelled too and the box stays open.
							if (!edit.Canceled)
							{
								operations.AddAfterTextBufferChangePrimitive();
								undo.Complete();
								return true;
							}

							undo.Cancel();
							message.Text = "The document rejected the rename.";
							return false;
						}
						finally
						{
							// Re-attach only while the session is still open.
							if (!finished)
							{
								view.TextBuffer.Changed += BufferChanged;
							}
						}
					}
				}
			}

			// Any document edit under an open editor invalidates its occurrences.
			private void BufferChanged(object sender, TextContentChangedEventArgs args)
			{
				// Occurrence positions were computed from the old text, so any outside edit ends
				// the rename without applying it.
				Finish();
			}

			private void ViewClosed(object sender, EventArgs args)
			{
				Finish();
			}

			/// <summary>
			/// Idempotent: finished is set first, so the Closed event raised by closing the popup
			/// re-enters here and returns at once.
			/// </summary>
			private void Finish()
			{
				if (finished)
				{
					return;
				}

				finished = true;
				view.Properties.RemoveProperty(typeof(Session));
				view.VisualElement.RemoveHandler(UIElement.PreviewKeyDownEvent, keyHandler);
				view.Closed -= ViewClosed;
				view.TextBuffer.Changed -= BufferChanged;
				popup.IsOpen = false;
			}
		}
	}
}
