using BraneNia.OData;

namespace BraneNia.Cli;

/// <summary>
/// Rewrites the raw target of a request, as it stands on its lines, into the pieces of one URL.
/// </summary>
internal static class ODataQueryRewriter
{
    /// <summary>
    /// Adds each target part, preceded by what joins it to the part before (nothing or one space),
    /// so offsets in the joined URL stay those of the parts. <paramref name="previousText"/>, the
    /// document text before the change, plays no part in a raw rewrite.
    /// </summary>
    /// <param name="query">The joined target.</param>
    /// <param name="pieces">Receives the pieces.</param>
    /// <param name="previousText">The earlier document text, if any.</param>
    /// <param name="parts">Where each part stands in the target.</param>
    /// <returns><paramref name="pieces"/>.</returns>
    public static List<string> RewriteRaw(string query, List<string> pieces, string? previousText,
        IReadOnlyList<ODataTargetPart> parts)
    {
        var copied = 0;
        foreach (var part in parts)
        {
            if (part.Offset > copied) pieces.Add(query.Substring(copied, part.Offset - copied));
            pieces.Add(query.Substring(part.Offset, part.Length));
            copied = part.Offset + part.Length;
        }
        if (copied < query.Length) pieces.Add(query.Substring(copied));
        return pieces;
    }
}
