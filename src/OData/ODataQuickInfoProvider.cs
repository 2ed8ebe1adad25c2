/*
 * Creates an OData quick-info source for each buffer, passing it the imported run client that it
 * uses to inspect expressions remotely.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace BraneNia.OData
{
    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [Name("ODataQuickInfoProvider")]
    [ContentType("BraneNia.OData")]
    internal sealed class ODataQuickInfoProvider : IAsyncQuickInfoSourceProvider
    {
        [Import]
        private ODataRunClient Execution { get; set; }

        public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            return new ODataQuickInfoSource(textBuffer, Execution);
        }
    }
}
