/*
 * Supplies one shared ODataClassifier per buffer for the BraneNia.OData content type.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.OData;
[Export(typeof(IClassifierProvider)), ContentType("BraneNia.OData")]
internal sealed class ODataClassifierProvider : IClassifierProvider {
	[Import]
	internal IClassificationTypeRegistryService ClassificationRegistry { get; set; }
	/// <summary>
	/// The singleton property means repeated requests for a buffer return the same classifier.
	/// </summary>
	public IClassifier GetClassifier(ITextBuffer textBuffer) => textBuffer.Properties.GetOrCreateSingletonProperty(
		() => new ODataClassifier(textBuffer, ClassificationRegistry));
}
