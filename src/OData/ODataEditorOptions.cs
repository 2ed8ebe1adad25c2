/*
 * When an OData document view opens, turns on error squiggles, sets up automatic value completion
 * and attaches a buffer session keyed by the document's file path. If the buffer has no text
 * document yet, it listens to TextDocumentCreated and passes the path to the session once this
 * buffer's document appears. Each subscription is paired with an unsubscription in a Closed
 * handler, and the session is disposed when the view closes. Value completion records the buffer's
 * latest edit and hooks every completion session on this view; when one of four query options is
 * committed as "label=", it schedules completion to reopen at the caret.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.OData
{
    /// <summary>
    /// Runs once for each document-role view whose content type is BraneNia.OData.
    /// </summary>
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("BraneNia.OData")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class ODataEditorOptions : IWpfTextViewCreationListener
    {
        [Import]
        private ITextDocumentFactoryService DocumentFactory { get; set; }
        [Import]
        private IAsyncCompletionBroker CompletionBroker { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            textView.Options.SetOptionValue(DefaultTextViewOptions.ShowErrorSquigglesId, true);
            EnableQueryValueCompletion(textView);
            bool waitingForDocument;
            ODataBufferSession session;
            // The path is null when no ITextDocument is associated with the buffer yet.
            string documentPath = DocumentFactory.TryGetTextDocument(textView.TextBuffer, out ITextDocument document) ? document.FilePath : null;
            session = ODataBufferSession.Attach(textView.TextBuffer, documentPath);
            // Both local handlers capture this flag, which tells Detach whether AttachDocumentPath
            // is still subscribed and must be removed.
            waitingForDocument = false;
            textView.Closed += Detach;

            if (documentPath is null)
            {
                waitingForDocument = true;
                DocumentFactory.TextDocumentCreated += AttachDocumentPath;
            }

            void AttachDocumentPath(object sender, TextDocumentEventArgs args)
            {
                // TextDocumentCreated is raised for documents across the IDE, so only the document
                // for this view's buffer is handled.
                if (args.TextDocument?.TextBuffer != textView.TextBuffer)
                {
                    return;
                }
                // Unsubscribes on the first match, so the path is set only once.
                DocumentFactory.TextDocumentCreated -= AttachDocumentPath;
                waitingForDocument = false;
                session.SetDocumentPath(args.TextDocument.FilePath);
            }

            void Detach(object sender, EventArgs args)
            {
                textView.Closed -= Detach;
                if (waitingForDocument)
                {
                    DocumentFactory.TextDocumentCreated -= AttachDocumentPath;
                }
                session.Dispose();
            }
        }

        private void EnableQueryValueCompletion(IWpfTextView view)
        {
            // Holds only the most recent change to this view's buffer; the commit handler reads it
            // to find the text that the commit inserted.
            TextContentChangedEventArgs latestEdit = null;
            view.TextBuffer.Changed += RecordEdit;
            // CompletionTriggered is raised by the broker for all views, so OpenValueCompletion
            // filters on the view.
            CompletionBroker.CompletionTriggered += OpenValueCompletion;
            view.Closed += Detach;

            void RecordEdit(object sender, TextContentChangedEventArgs args) => latestEdit = args;

            // After committing a query operator, complete the value list without requiring another keystroke.
            void OpenValueCompletion(object sender, CompletionTriggeredEventArgs args)
            {
                if (args.TextView != view)
                {
                    return;
                }
                IAsyncCompletionSession completion = args.CompletionSession;
                completion.ItemCommitted += OnItemCommitted;
                // Handlers are removed when the session is dismissed, so a finished session does
                // not stay subscribed.
                completion.Dismissed += DetachCompletion;

                void DetachCompletion(object dismissedSender, EventArgs dismissedArgs)
                {
                    completion.ItemCommitted -= OnItemCommitted;
                    completion.Dismissed -= DetachCompletion;
                }

                void OnItemCommitted(object sender, CompletionItemEventArgs args)
                {
                    ThreadHelper.ThrowIfNotOnUIThread(nameof(EnableQueryValueCompletion));
                    string label = args.Item.DisplayText;
                    // Because && binds tighter than ||, this returns when the label is none of the
                    // four options or when no edit has been recorded.
                    if (label != "$filter" && label != "$select" && label != "$expand" && label != "$orderby" || latestEdit is null)
                    {
                        return;
                    }
                    var edit = latestEdit;
                    // If the view's snapshot has moved past the recorded edit, that edit is not
                    // the one this commit made.
                    if (edit.After != view.TextSnapshot)
                    {
                        return;
                    }
                    foreach (var change in edit.Changes)
                    {
                        // For example, committing "$filter" as "$filter=" ending at NewEnd 30
                        // gives labelStart 30 - 7 - 1 = 22, and the text at [22, 29) must read
                        // "$filter".
                        int labelStart = change.NewEnd - label.Length - 1; // assumes inserted text is label + "="
                        if (labelStart < 0 || !change.NewText.EndsWith("=", StringComparison.Ordinal) || !edit.After.GetText(labelStart, label.Length).Equals(label, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        SnapshotPoint location = new(edit.After, change.NewEnd);
                        ITextSnapshotLine line = location.GetContainingLine();
                        // Takes the rest of the line after the inserted "=" with leading
                        // whitespace removed.
                        string suffix = edit.After.GetText(location.Position, line.End.Position - location.Position).TrimStart();
                        // Completion opens only at the end of the line or before '&', ';' or ')',
                        // so it does not open over a value that is already written.
                        if (suffix.Length > 0 && suffix[0] is not '&' and not ';' and not ')')
                        {
                            continue;
                        }
                        // Background priority defers the call until the commit has finished and
                        // higher-priority dispatcher work has run.
                        view.VisualElement.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)Open);

                        void Open()
                        {
                            // These conditions are checked again when the deferred call runs,
                            // because the view may have closed, lost focus or moved its caret, or
                            // another session may have started.
                            if (!view.IsClosed && view.HasAggregateFocus && view.Caret.Position.BufferPosition == location
                                && !CompletionBroker.IsCompletionActive(view))
                            {
                                var completionTrigger = new CompletionTrigger(CompletionTriggerReason.Deletion, edit.Before, '=');
                                // TriggerCompletion can return null, in which case nothing opens.
                                CompletionBroker.TriggerCompletion(view, completionTrigger, location, default)?.OpenOrUpdate(completionTrigger, location, default);
                            }
                        }
                        // Only the first matching change schedules an open.
                        return;
                    }
                }
            }

            // Removes all three subscriptions when the view closes, so the broker-wide event does
            // not keep the view alive.
            void Detach(object sender, EventArgs args)
            {
                view.TextBuffer.Changed -= RecordEdit;
                CompletionBroker.CompletionTriggered -= OpenValueCompletion;
                view.Closed -= Detach;
            }
        }
    }
}
