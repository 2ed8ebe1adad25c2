/*
 * Creates action taggers only for editable WPF views whose own text buffer is the one requested.
 * The margin and the tagger are both stored as singletons in the view's property bag. Repeated
 * requests for the same view therefore get the same tagger, sharing one margin.
 */
#nullable enable

using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using BraneNia.Logging.Compatibility;

namespace BraneNia.FetchXml;

/// <summary>
/// Creates the action tagger for editable FetchXML document views, sharing one browser margin per view.
/// </summary>
[Export(typeof(IViewTaggerProvider))]
[ContentType("BraneNia.FetchXmlLsp")]
[TagType(typeof(InterLineAdornmentTag))]
[TextViewRole(PredefinedTextViewRoles.Document)]
internal sealed class FetchXmlActionProvider : IViewTaggerProvider
{
    [Import] internal FetchXmlQueryService? Queries { get; set; }
    [Import] internal ILogger<FetchXmlActionProvider>? Logger { get; set; }

    public ITagger<T>? CreateTagger<T>(ITextView view, ITextBuffer buffer) where T : ITag
    {
        // Other buffers of the view, non-WPF views and read-only views get no tagger.
        if (!ReferenceEquals(view.TextBuffer, buffer)
            || view is not IWpfTextView
            || !view.Roles.Contains(PredefinedTextViewRoles.Editable))
            return null;
        var margin = view.Properties.GetOrCreateSingletonProperty(
            () => new Margin.BrowserMargin(view, Queries!, Logger!));
        // The as-cast yields null when T is a tag type this tagger does not produce.
        return view.Properties.GetOrCreateSingletonProperty(
            () => new FetchXmlActionTagger(view, margin)) as ITagger<T>;
    }
}
