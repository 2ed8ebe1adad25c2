/*
 * Supplies suggested-action sources for OData buffers by building one for each request from the
 * buffer, the environment selection, the undo manager provider and the run client, all imported
 * through MEF.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.OData;

[Export(typeof(ISuggestedActionsSourceProvider))]
[Name("OData reference fixes")]
[ContentType("BraneNia.OData")]
internal sealed class ODataSuggestedActionsProvider : ISuggestedActionsSourceProvider {

	[Import] private ODataRunClient Execution { get; set; }
	[Import] private BraneNia.Environments.IEnvironmentSelection Environments { get; set; }
	[Import] private ITextBufferUndoManagerProvider UndoManagers { get; set; }

	public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer) {
		// The text view is not passed on; each source works only from the buffer and the imported
		// services.
		return new ODataSuggestedActions(textBuffer, Environments, UndoManagers, Execution);
	}
}
