/*
 * Shows hover quick info for OData references. It finds the reference under the trigger point,
 * asks the buffer session's remote execution to inspect that reference's expression, and renders
 * the result as bold source text, a preview and an optional description. It returns null when the
 * source is disposed, no reference or document is found, or the buffer changed during the remote
 * call.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.OData
{
    internal sealed class ODataQuickInfoSource : IAsyncQuickInfoSource
    {
        private ITextBuffer buffer;
        private ODataRunClient execution;
        /// <summary>
        /// volatile because Dispose can run while an inspection is awaiting; the flag is checked
        /// both before and after the await.
        /// </summary>
        private volatile bool disposed;

        public ODataQuickInfoSource(ITextBuffer buffer, ODataRunClient execution)
        {
            this.buffer = buffer;
            this.execution = execution;
        }

        public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (disposed)
            {
                return null;
            }

            // The snapshot is captured once so that positions, the text sent for inspection and
            // the later staleness check all refer to the same text.
            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            SnapshotPoint? point = session.GetTriggerPoint(snapshot);
            if (!point.HasValue)
            {
                return null;
            }

            ITextSnapshotLine line = point.Value.GetContainingLine();
            string text = snapshot.GetText();
            // FindReference receives the whole text, the line number and the caret column within
            // that line.
            ODataReference? reference = ODataNavigation.FindReference(text, line.LineNumber, point.Value.Position - line.Start.Position);
            if (!reference.HasValue)
            {
                return null;
            }

            ODataBufferSession bufferSession = ODataBufferSession.Get(buffer);
            ODataRunDocument document = bufferSession?.GetExecutionDocument(text);
            if (document is null)
            {
                return null;
            }

            ODataInspectionPreview preview = await bufferSession.GetRemoteExecution(execution).InspectAsync(document, reference.Value.Expression, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Any edit or change of execution document during the await discards the result
            // instead of showing stale information.
            if (disposed || preview is null || snapshot != buffer.CurrentSnapshot || !bufferSession.IsExecutionDocumentCurrent(document))
            {
                return null;
            }

            // EdgeExclusive keeps the applicable span from growing when text is typed at its
            // edges.
            ITrackingSpan span = snapshot.CreateTrackingSpan(
                line.Start.Position + reference.Value.Column,
                reference.Value.Length,
                SpanTrackingMode.EdgeExclusive);
            // The remote preview is copied into an ODataInspection so that CreateContent can be
            // shared with other callers of this internal static method.
            return new QuickInfoItem(span, CreateContent(new ODataInspection(preview.Source, preview.Preview) { Description = preview.Description, IsValue = preview.IsValue }));
        }

        internal static ContainerElement CreateContent(ODataInspection inspection)
        {
            List<object> items = new List<object>
            {
                new ClassifiedTextElement(new ClassifiedTextRun("identifier", inspection.Source, ClassifiedTextRunStyle.Bold)),
                new ClassifiedTextElement(new ClassifiedTextRun(inspection.IsValue ? "string" : "natural language", inspection.Preview))
            };
            if (inspection.Description != null)
            {
                // The description is shown on its own line after the preview.
                items.Add(new ClassifiedTextElement(new ClassifiedTextRun("natural language", Environment.NewLine + inspection.Description)));
            }
            return new ContainerElement(ContainerElementStyle.Stacked, items);
        }

        public void Dispose()
        {
            // This only sets the flag; an in-flight request returns null at its next check.
            disposed = true;
        }
    }
}
