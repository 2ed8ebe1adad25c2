/*
 * Provides asynchronous IntelliSense completion for the OData editor. InitializeCompletion claims
 * a span only when the caret sits in a span that the line-level helpers recognise.
 * GetCompletionContextAsync then sends the whole buffer text, the current line and the caret's
 * column to the buffer session's remote execution. Returned entries are mapped to an icon and
 * filter chip by kind, and each item keeps its description in its property bag so
 * GetDescriptionAsync can return it without another request. Suggestions are dropped if the buffer
 * or the execution document changed while the request was running.
 */
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.OData
{
    internal sealed class ODataCompletionSource : IAsyncCompletionSource
    {
        /// <summary>
        /// A private object identity is used as the property-bag key for each item's description,
        /// so no other component can use the same key.
        /// </summary>
        private static readonly object DescriptionKey = new();
        private readonly ITextView textView;
        private readonly ODataRunClient execution;

        public ODataCompletionSource(ITextView textView, ODataRunClient execution)
        {
            this.textView = textView;
            this.execution = execution;
        }

        /// <summary>
        /// Builds the glyph and a one-element filter list for a category; the filter reuses the
        /// same glyph so the filter chip matches the item icon.
        /// </summary>
        private static (ImageElement Icon, ImmutableArray<CompletionFilter> Filters) CreateCategory(string label, string accessKey, ImageMoniker moniker)
        {
            ImageElement icon = CreateIcon(label, moniker);
            return (icon, ImmutableArray.Create(new CompletionFilter(label, accessKey, icon)));
        }

        /// <summary>
        /// Converts the imaging moniker into the ImageId that the completion UI expects; the label
        /// is used as the image's automation name.
        /// </summary>
        private static ImageElement CreateIcon(string label, ImageMoniker moniker) => new(new ImageId(moniker.Guid, moniker.Id), label);

        // No completion unless the caret has an OData suggestible span.
        public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken cancellationToken)
        {
            // ExclusivelyProvidesItems suppresses items from other sources inside this span; the
            // qualifier from TryGetSpan is not needed here.
            return TryGetSpan(triggerLocation, out SnapshotSpan span, out _)
                ? new CompletionStartData(CompletionParticipation.ExclusivelyProvidesItems, span)
                : CompletionStartData.DoesNotParticipateInCompletion;
        }

        // The OData code asks the remote execution for suggestions.
        public async Task<CompletionContext> GetCompletionContextAsync(
            IAsyncCompletionSession session, CompletionTrigger trigger,
            SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            ITextSnapshotLine line = triggerLocation.GetContainingLine();
            int position = triggerLocation.Position;
            // The offset is the caret's column within the line; for example, position 120 on a
            // line starting at 100 gives offset 20, which CompleteAsync receives along with the
            // line's text.
            int offset = position - line.Start.Position;

            ITextBuffer buffer = triggerLocation.Snapshot.TextBuffer;
            ODataBufferSession bufferSession = ODataBufferSession.Get(buffer);
            // Without a buffer session, or when the session yields no execution document for the
            // full snapshot text, no remote call is made and the list is empty.
            if (!TryGetSpan(triggerLocation, out _, out _) || bufferSession is null || bufferSession.GetExecutionDocument(triggerLocation.Snapshot.GetText()) is not { } document)
            {
                return CompletionContext.Empty;
            }

            // ConfigureAwait(false) lets the continuation run off the UI thread; what follows only
            // compares snapshots and builds items.
            ODataCompletionItem[] result = await bufferSession.GetRemoteExecution(execution).CompleteAsync(document, line.GetText(), offset, cancellationToken).ConfigureAwait(false);
            // If the user typed during the remote call, the buffer's current snapshot or the
            // execution document no longer matches, and Empty is returned instead of suggestions
            // for old text.
            return bufferSession.IsExecutionDocumentCurrent(document) && buffer.CurrentSnapshot == triggerLocation.Snapshot ? MakeContext(result) : CompletionContext.Empty;
        }

        private CompletionContext MakeContext(System.Collections.Generic.IEnumerable<ODataCompletionItem> entries)
        {
            // Any kind without its own arm falls to ResponseMembers, which has an icon but no
            // filter, so those items cannot be narrowed by a filter chip.
            ImmutableArray<CompletionItem> items = entries.Select(entry =>
            {
                (ImageElement icon, ImmutableArray<CompletionFilter> filters) = entry.Kind switch
                {
                    ODataCompletionKind.DocumentVariable => DocumentVariables,
                    ODataCompletionKind.EnvironmentVariable => EnvironmentVariables,
                    ODataCompletionKind.BuiltInVariable => BuiltInVariables,
                    ODataCompletionKind.NamedRequest => NamedRequests,
                    _ => ResponseMembers,
                };
                var completion = new CompletionItem(entry.Text, this, icon, filters);
                completion.Properties.AddProperty(DescriptionKey, entry.Description);
                return completion;
            }).ToImmutableArray();

            // An empty remote result becomes CompletionContext.Empty rather than a context with no
            // items.
            return items.Length > 0 ? new CompletionContext(items) : CompletionContext.Empty;
        }

        public Task<object> GetDescriptionAsync(IAsyncCompletionSession session, CompletionItem item, CancellationToken cancellationToken)
        {
            // Every item this source creates gets the DescriptionKey property in MakeContext, so
            // the lookup finds it.
            return Task.FromResult<object>(item.Properties.GetProperty<string>(DescriptionKey));
        }

        /// <summary>
        /// These category tuples are built once when the type initialises and are shared by all
        /// sessions; V, E, B and N are the access keys for the filter chips.
        /// </summary>
        private static readonly (ImageElement Icon, ImmutableArray<CompletionFilter> Filters) DocumentVariables = CreateCategory("Document variables", "V", KnownMonikers.LocalVariable);
        private static readonly (ImageElement Icon, ImmutableArray<CompletionFilter> Filters) EnvironmentVariables = CreateCategory("Environment variables", "E", KnownMonikers.Environment);
        private static readonly (ImageElement Icon, ImmutableArray<CompletionFilter> Filters) BuiltInVariables = CreateCategory("Built-in variables", "B", KnownMonikers.Constant);
        private static readonly (ImageElement Icon, ImmutableArray<CompletionFilter> Filters) NamedRequests = CreateCategory("Named requests", "N", KnownMonikers.Web);
        private static readonly (ImageElement Icon, ImmutableArray<CompletionFilter> Filters) ResponseMembers = (CreateIcon("Response member", KnownMonikers.Property), ImmutableArray<CompletionFilter>.Empty);

        /// <summary>
        /// Tries the captured-span form first and then the plain form; only the second form reports
        /// a qualifier.
        /// </summary>
        private static bool TryGetSpan(SnapshotPoint point, out SnapshotSpan span, out string qualifier)
        {
            ITextSnapshotLine line = point.GetContainingLine();
            string text = line.GetText();
            int position = point.Position;
            int offset = position - line.Start.Position;
            // The qualifier must be set here, because when the captured-span test succeeds the
            // second call never runs.
            qualifier = "";
            if (ODataCompletion.TryGetCapturedSpan(text, offset, out int start, out int length, out _, out _)
                || ODataCompletion.TryGetSpan(text, offset, out start, out length, out qualifier))
            {
                // Line-relative start and length become absolute positions; for example, start 5
                // and length 3 on a line starting at 200 give the span [205, 208).
                span = new SnapshotSpan(point.Snapshot, line.Start.Position + start, length);
                return true;
            }
            span = default;
            return false;
        }
    }
}
