/*
 * Locates the argument-name slot under the caret inside a keyed entity-set segment's parentheses
 * and turns it into key-column completions. Find walks the lexed argument text token by token and
 * returns either an empty insertion slot or the span of a name word, together with the names
 * already used by the other arguments. GetKeyItems then offers columns from the primary key and
 * from the alternate-key groups that agree with those names. IsKeyName stops literals such as true
 * or null from being treated as column names.
 */
namespace BraneNia.Cli;

/// <summary>Completion data for a named entity-set argument.</summary>
/// <param name="Replacement">Text to replace.</param>
/// <param name="AppendEquals">Whether the completion starts a new column argument.</param>
/// <param name="UsedNames">Column arguments already present.</param>
internal readonly record struct ODataArgumentCompletion(
    UrlSpan Replacement,
    bool AppendEquals,
    string[] UsedNames)
{
    /// <summary>Finds the argument-name slot at the caret, including an empty slot inside <c>()</c>.</summary>
    public static ODataArgumentCompletion? Find(string text, int offset,
        ODataPathSegment segment)
    {
        // Collects the decoded names of the other named arguments. The argument whose name span
        // equals the replacement is skipped, so the word being typed does not count as used.
        ODataArgumentCompletion Create(
            UrlSpan replacement,
            bool appendEquals)
        {
            List<string> used = null;
            foreach (var argument in segment.ArgumentExpressions ?? System.Array.Empty<ODataExpression>())
            {
                if (argument is not { Kind: ODataExpressionKind.NamedArgument } || argument.Left is not { } left)
                {
                    continue;
                }
                var name = left.Head;
                if (name != replacement)
                {
                    (used ??= []).Add(Uri.UnescapeDataString(name.Slice(text).ToString()));
                }
            }
            return new(replacement, appendEquals, used?.ToArray() ?? System.Array.Empty<string>());
        }

        // Only a caret inside the segment's argument span can be completed.
        if (segment.Arguments is not { } arguments || !arguments.ContainsCaret(offset))
        {
            return null;
        }
        var argumentText = arguments.Slice(text);
        var lexer = new ODataUrlLexer(argumentText, 0);
        var local = offset - arguments.Start;
        // Offsets from here on are relative to the argument span. The first token is taken as the
        // opening one, and a caret before its end lies outside any slot.
        if (local < lexer.Next().Span.End)
        {
            return null;
        }
        var token = lexer.Next();
        for (;;)
        {
            // A caret at or before a closing, comma or end token marks an empty slot, as in "("
            // with nothing typed or just after a comma. The insertion is zero-width and needs "="
            // appended.
            if (local <= token.Span.Start && token.Kind is ODataTokenKind.End or ODataTokenKind.Close or
                ODataTokenKind.Comma)
            {
                return Create(new(offset, offset), true);
            }
            var nameToken = token.Kind == ODataTokenKind.End ? token : lexer.Next();
            // The caret is on a word followed by "=", a comma, ")" or the end, so it is in a name
            // position. appendEquals is false only when "=" already follows, e.g. with the caret
            // in "na" of "(na=1)".
            var inside = token.Kind == ODataTokenKind.Word && token.Span.ContainsCaret(local) &&
                nameToken.Kind is ODataTokenKind.Equals or ODataTokenKind.End or ODataTokenKind.Close or
                ODataTokenKind.Comma;
            if (inside)
            {
                var nameStart = token.Span.Start;
                if (IsKeyName(argumentText.Slice(nameStart, token.Span.End - nameStart)))
                {
                    return Create(new(arguments.Start + token.Span.Start, arguments.Start + token.Span.End),
                        nameToken.Kind != ODataTokenKind.Equals);
                }
            }
            // A caret inside a non-name token, or no further arguments, means there is no slot.
            if (local < token.Span.End || token.Kind is ODataTokenKind.End or ODataTokenKind.Close)
            {
                return null;
            }
            // After a comma, the next token starts the next argument.
            if (token.Kind == ODataTokenKind.Comma)
            {
                token = nameToken;
                continue;
            }

            // Skips the rest of this argument's value, counting nested parentheses so that a comma
            // inside a call does not end it. Only tokens ending before the caret are consumed.
            var depth = token.Kind == ODataTokenKind.Open ? 1 : 0;
            while (nameToken.Span.End <= local && nameToken.Kind != ODataTokenKind.End)
            {
                if (depth == 0 &&
                    nameToken.Kind is ODataTokenKind.Close or ODataTokenKind.Comma)
                {
                    break;
                }
                depth += nameToken.Kind == ODataTokenKind.Open ? 1 : 0;
                depth -= nameToken.Kind == ODataTokenKind.Close ? 1 : 0;
                nameToken = lexer.Next();
            }
            // The caret must lie after a top-level comma; otherwise it sits in a value or past the
            // closing parenthesis.
            if (nameToken.Kind != ODataTokenKind.Comma || depth != 0 || nameToken.Span.End > local)
            {
                return null;
            }
            token = lexer.Next();
        }
    }

    /// <summary>Builds completions from the primary key and supported alternate keys.</summary>
    public QueryCompletion[] GetKeyItems(DataverseODataSchema.EntityShape shape,
        string[][] groups, ReadOnlySpan<char> prefix)
    {
        var items = new List<QueryCompletion>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var (replacement, appendEquals, usedNames) = this;
        void Add(string[] group, string detail, ReadOnlySpan<char> filter)
        {
            // A group is offered only if it holds every column already used, so after one
            // alternate-key column is typed, only groups containing it remain. For example, used
            // {a} with group [a, b] offers only b.
            foreach (var name in usedNames)
            {
                if (!group.Contains(name, StringComparer.Ordinal))
                {
                    return;
                }
            }
            foreach (var column in group)
            {
                if (items.Count == ODataCompletionContext.Limit)
                {
                    break;
                }
                // The prefix match ignores case, and seen keeps a column that appears in several
                // keys only once, under the first detail.
                if (column.AsSpan().StartsWith(filter, StringComparison.OrdinalIgnoreCase) &&
                    !usedNames.Contains(column, StringComparer.Ordinal) &&
                    seen.Add(column))
                {
                    items.Add(new(column, detail, replacement,
                        appendEquals ? column + "=" : column, "column"));
                }
            }
        }

        if (shape.Keys.Length > 0)
        {
            // Primary-key columns are offered by alias when one exists, matching what Check
            // accepts.
            Add(shape.Keys.Select(key => key.Alias ?? key.Name).ToArray(), "Primary key", prefix);
        }
        foreach (var group in groups)
        {
            Add(group.Select(name => DataverseAlternateKeys.WireName(shape, name)).ToArray(),
                "Alternate key", prefix);
            // The inner break only stops one group, so the cap is checked again here.
            if (items.Count == ODataCompletionContext.Limit) break;
        }
        return [.. items];
    }

    /// <summary>Checks syntax without contacting schema.</summary>
    private static bool IsKeyName(ReadOnlySpan<char> name)
    {
        for (var index = 0; index < name.Length;)
        {
            var character = ODataUrlLexer.ReadCharacter(name, index, out var length);
            // ReadCharacter reports how many characters it consumed, so index advances by that
            // length. The first character must be a letter or underscore, and later ones letters,
            // digits or underscores.
            if (character != '_' &&
                (index == 0 ? !char.IsAsciiLetter(character) : !char.IsAsciiLetterOrDigit(character)))
            {
                return false;
            }
            index += length;
        }
        // Empty names and the literal words true, false, null, INF and NaN are rejected so they
        // are not mistaken for column names.
        return !name.IsEmpty && !ODataUrlSyntax.TextEquals(name, "true") &&
            !ODataUrlSyntax.TextEquals(name, "false") && !ODataUrlSyntax.TextEquals(name, "null") &&
            !ODataUrlSyntax.TextEquals(name, "INF") && !ODataUrlSyntax.TextEquals(name, "NaN");
    }
}
