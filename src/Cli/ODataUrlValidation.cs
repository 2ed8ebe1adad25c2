namespace BraneNia.Cli;

/// <summary>
/// Checks a parsed URL beyond what the parser reports: a query option given twice in one option
/// list, and an option with no value.
/// </summary>
internal static class ODataUrlValidation
{
    /// <summary>
    /// Returns the first finding, or null when the URL passes.
    /// </summary>
    /// <param name="text">The URL text.</param>
    /// <param name="syntax">Its parsed form.</param>
    public static ODataUrlError? FindError(string text, ODataUrlSyntax syntax) => FindError(text, syntax.Query);

    private static ODataUrlError? FindError(string text, IReadOnlyList<ODataQueryOption> options)
    {
        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            var name = Decode(option.Name.Slice(text));
            if (option.Value is not { } value || value.Slice(text).Trim().IsEmpty)
                return new ODataUrlError(option.Name, $"The query option '{name}' needs a value.");
            for (var j = 0; j < i; j++)
                if (ODataUrlSyntax.TextEquals(options[j].Name.Slice(text), name))
                    return new ODataUrlError(option.Name, $"The query option '{name}' is specified more than once.");
            foreach (var item in option.Projection ?? [])
                if (item.Group is { } group && FindError(text, group.Options) is { } nested)
                    return nested;
        }
        return null;
    }

    private static string Decode(ReadOnlySpan<char> text)
    {
        var result = new System.Text.StringBuilder(text.Length);
        for (var index = 0; index < text.Length;)
        {
            result.Append(ODataUrlLexer.ReadCharacter(text, index, out var width));
            index += width;
        }
        return result.ToString();
    }
}
