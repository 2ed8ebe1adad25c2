/*
 * Dismisses an open completion popup in query views once the caret or the next keystroke no longer
 * fits the context it was opened for. Caret moves, buffer changes on the UI thread, typed
 * characters and Return or Tab all run one check, and the commands run it before the completion
 * handler sees them. The check reparses the view's text only when the snapshot changes and finds
 * the context at the caret. It keeps the session only if its start still lies in that context and
 * the typed character does not leave it.
 */
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;

namespace BraneNia.FetchXml
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [Export(typeof(ICommandHandler))]
    [Name("FetchXmlCompletionSessionGuard")]
    [Order(Before = "CompletionCommandHandler")]
    [ContentType("BraneNia.FetchXmlLsp")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class FetchXmlCompletionSessionGuard :
        IWpfTextViewCreationListener,
        IChainedCommandHandler<TypeCharCommandArgs>,
        IChainedCommandHandler<ReturnKeyCommandArgs>,
        IChainedCommandHandler<TabKeyCommandArgs>
    {
        [Import]
        internal IAsyncCompletionBroker? Broker { get; set; }

        private sealed class CompletionSnapshot
        {
            private ITextSnapshot? snapshot;
            private XmlDocumentSyntax? document;

            /// <summary>
            /// Reparses only for a new snapshot; Text is refreshed here, so callers read it after
            /// calling Find.
            /// </summary>
            internal FetchXmlCompletionContext? Find(SnapshotPoint caret)
            {
                if (snapshot != caret.Snapshot)
                {
                    Text = caret.Snapshot.GetText();
                    document = Parser.ParseText(Text);
                    snapshot = caret.Snapshot;
                }
                return FetchXmlCompletionContext.Find(document!, Text, caret.Position);
            }

            internal string Text { get; private set; } = "";
        }

        public string DisplayName => "Dismiss stale FetchXML completion";

        public void TextViewCreated(IWpfTextView view)
        {
            void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs args) => DismissIfStale(view);
            void OnPostChanged(object sender, EventArgs args)
            {
                // Buffer changes arriving off the UI thread are ignored.
                if (ThreadHelper.CheckAccess())
                    DismissIfStale(view);
            }
            // Local functions keep the same delegate instances, so closing the view removes
            // exactly the handlers that were added.
            void OnClosed(object sender, EventArgs args)
            {
                view.Caret.PositionChanged -= OnCaretPositionChanged;
                view.TextBuffer.PostChanged -= OnPostChanged;
                view.Closed -= OnClosed;
            }

            view.Caret.PositionChanged += OnCaretPositionChanged;
            view.TextBuffer.PostChanged += OnPostChanged;
            view.Closed += OnClosed;
        }

        public CommandState GetCommandState(TypeCharCommandArgs args, Func<CommandState> next) => next();
        public CommandState GetCommandState(ReturnKeyCommandArgs args, Func<CommandState> next) => next();
        public CommandState GetCommandState(TabKeyCommandArgs args, Func<CommandState> next) => next();

        /// <summary>
        /// Runs before next(), so the check sees the text before the typed character is inserted.
        /// </summary>
        public void ExecuteCommand(TypeCharCommandArgs args, Action next, CommandExecutionContext executionContext)
        {
            // Only handle commands whose local subject is this text view's current buffer.
            if (args.SubjectBuffer == args.TextView.TextBuffer)
                DismissIfStale(args.TextView, args.TypedChar);
            next();
        }

        public void ExecuteCommand(ReturnKeyCommandArgs args, Action next, CommandExecutionContext executionContext)
            => BeforeCommit(args, next);

        public void ExecuteCommand(TabKeyCommandArgs args, Action next, CommandExecutionContext executionContext)
            => BeforeCommit(args, next);

        /// <summary>
        /// Checks before Return or Tab commit, so a stale session is dismissed instead of
        /// committing its item.
        /// </summary>
        private void BeforeCommit(EditorCommandArgs args, Action next)
        {
            if (args.SubjectBuffer == args.TextView.TextBuffer)
                DismissIfStale(args.TextView);
            next();
        }

        private void DismissIfStale(ITextView view, char? typed = default)
        {
            if (view.IsClosed || !view.TextBuffer.ContentType.IsOfType("BraneNia.FetchXmlLsp"))
                return;
            var session = Broker?.GetSession(view);
            if (session is null || session.IsDismissed)
                return;

            var caret = view.Caret.Position.BufferPosition;
            // One cache per view, held in the view's property bag.
            var snapshot = view.Properties.GetOrCreateSingletonProperty(() => new CompletionSnapshot());
            var context = snapshot.Find(caret);
            // The session survives only outside virtual space with a context at the caret, when
            // its span is absent, belongs to another buffer or starts inside the context, and the
            // typed character stays in it.
            if (!view.Caret.Position.VirtualBufferPosition.IsInVirtualSpace
                && context is { } current
                && (session.ApplicableToSpan is not { } applicable
                    || applicable.TextBuffer != caret.Snapshot.TextBuffer
                    || current.ContainsSessionStart(snapshot.Text, applicable.GetStartPoint(caret.Snapshot).Position, caret.Position))
                && !(typed is { } character && LeavesContext(current, snapshot.Text, character)))
                return;
            session.Dismiss();
        }

        /// <summary>
        /// '&lt;' and '&gt;' always leave; typing a value's own opening quote, e.g. '"' in
        /// name="ab, ends it; a line break ends a condition value; '=', '/' or whitespace end a
        /// name.
        /// </summary>
        private static bool LeavesContext(FetchXmlCompletionContext context, string text, char typed) =>
            typed is '<' or '>' || context.Kind switch
            {
                FetchXmlCompletionKind.AttributeValue => typed == text[context.Span.Start - 1],
                FetchXmlCompletionKind.ConditionValue => typed is '\r' or '\n',
                _ => typed is '=' or '/' || char.IsWhiteSpace(typed),
            };
    }
}
