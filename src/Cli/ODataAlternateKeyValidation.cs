namespace BraneNia.Cli;

/// <summary>Validates that a keyed operation's arguments name a declared alternate key.</summary>
internal sealed record ODataAlternateKeyValidation(string EntitySet, UrlSpan Span, ODataExpression[] Arguments)
{
    /// <summary>Finds keyed entity-set arguments.</summary>
    /// <param name="syntax">Syntax analysis of a complete Dataverse URL.</param>
    /// <param name="text">URL text corresponding to <paramref name="syntax" />.</param>
    /// <param name="index">Path segment index to examine.</param>
    /// <param name="schema">Entity shapes whose keys define the primary and alternate-key grammar.</param>
    /// <returns>A value containing the entity set, argument span, and named arguments, or <c>null</c> for another shape.</returns>
    public static ODataAlternateKeyValidation Find(
        ODataUrlSyntax syntax,
        string text,
        int index,
        DataverseODataSchema schema)
    {
        if (index >= syntax.Path.Count)
        {
            return null;
        }

        var segment = syntax.Path[index];
        if (segment.Arguments is not { } arguments ||
            segment.ArgumentExpressions is not { Length: > 0 } expressions ||
            (!arguments.Slice(text).EndsWith(")".AsSpan(), StringComparison.Ordinal) &&
             !arguments.Slice(text).EndsWith("%29".AsSpan(), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        var keyed = true;
        foreach (var expression in expressions)
        {
            var value = expression?.Right;
            if (expression is not
                {
                    Kind: ODataExpressionKind.NamedArgument,
                    Left.Kind: ODataExpressionKind.Name,
                    Right: not null
                } ||
                (value.Kind != ODataExpressionKind.Literal &&
                 value.Kind != ODataExpressionKind.Name))
            {
                keyed = false;
                break;
            }
        }
        if (!keyed)
        {
            return null;
        }

        var entitySet = Decode(segment.Name, text);
        return schema.GetKeyShape(entitySet) is { } _
            ? new(entitySet, arguments, expressions)
            : null;
    }

    /// <summary>Checks named arguments against the entity's declared primary and alternate keys.</summary>
    /// <param name="shape">Primary key shape for the entity.</param>
    /// <param name="metadata">Alternate-key metadata aligned to the same schema.</param>
    /// <param name="text">URL text corresponding to this candidate.</param>
    /// <returns>A validation error, or <c>null</c> when the columns match or stronger metadata is unavailable.</returns>
    public ODataUrlError? Check(
        DataverseODataSchema.EntityShape shape,
        DataverseAlternateKeys metadata,
        string text)
    {
        if (!metadata.TryGetCompleteGroups(EntitySet, out var groups))
        {
            return null;
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var argument in Arguments)
        {
            var span = argument.Left.Head;
            var name = Decode(span, text);
            if (!names.Add(name))
            {
                return new(span, $"Key column '{name}' is specified more than once.");
            }
        }

        if (shape.Keys.Length == names.Count &&
            shape.Keys.All(key => names.Contains(key.Name) || key.Alias is { } alias && names.Contains(alias)))
        {
            return null;
        }

        string[] missing = null;
        foreach (var group in groups)
        {
            if (group.Length < names.Count)
            {
                continue;
            }
            var columns = group.Select(name => DataverseAlternateKeys.WireName(shape, name)).ToArray();
            if (!names.IsSubsetOf(columns))
            {
                continue;
            }
            if (columns.Length == names.Count)
            {
                return null;
            }
            if (missing is null || columns.Length - names.Count < missing.Length)
            {
                missing = columns.Where(name => !names.Contains(name)).ToArray();
            }
        }

        return missing is { Length: > 0 }
            ? new(Span, $"Incomplete alternate key. Add {string.Join(", ", missing)}.")
            : new(Span, $"The key columns do not match a declared key on '{EntitySet}'.");
    }

    /// <summary>Decodes one symbolic URL span.</summary>
    /// <param name="span">URL range to decode and unquote.</param>
    /// <param name="text">URL text containing <paramref name="span" />.</param>
    /// <returns>The unquoted text of <paramref name="span" />.</returns>
    private static string Decode(UrlSpan span, string text) => Uri.UnescapeDataString(span.Slice(text).ToString());
}
