/*
 * Hands the editor one ODataCompletionSource per OData view, so {{reference}} completion runs through
 * the shared back-end connection.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia.OData;

[Export(typeof(IAsyncCompletionSourceProvider))]
[Name("OData reference completion")]
[ContentType("BraneNia.OData")]
internal sealed class ODataCompletionSourceProvider : IAsyncCompletionSourceProvider
{
   [Import] private ODataRunClient Execution { get; set; }

   public IAsyncCompletionSource GetOrCreate(ITextView textView)
      => textView.Properties.GetOrCreateSingletonProperty(() => new ODataCompletionSource(textView, Execution));
}
