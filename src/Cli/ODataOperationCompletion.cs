/*
 * Completes Dataverse operation calls in a URL: operation names after a path segment, parameter
 * names inside an operation's parentheses, and parameter values after a named argument. FindBound
 * and FindValue inspect the parsed URL at the caret and return a completion context holding this
 * record. The record's Argument or ValueParameter then decides which branch GetItems takes.
 * GetItems binds the path up to SegmentIndex to find the receiver and then asks the schema for
 * matching operations. Functions, called by GET, take arguments in the URL; actions, called by
 * POST, only get name completion.
 */
using System.Buffers;

namespace BraneNia.Cli;

/// <summary>
/// SegmentIndex is the segment being completed, and it equals Path.Count when a new segment follows
/// a trailing slash; Argument is set for parameter-name completion, ValueParameter (the decoded
/// parameter name) for value completion.
/// </summary>
internal readonly record struct ODataOperationCompletion(
    ODataUrlSyntax Syntax,
    int RootIndex,
    int SegmentIndex,
    ODataArgumentCompletion? Argument = null,
    string? ValueParameter = null)
{
    public static bool SupportsMethod(string method)
        => IsGet(method) || method.Equals("POST", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks the segments after the root in order and returns at the first one where the caret is
    /// in a plain name, an argument name or an argument value; failing all, a caret just after one
    /// slash that follows the last segment opens a new segment.
    /// </summary>
    public static ODataCompletionContext? FindBound(ODataUrlSyntax syntax, string text, int offset, int rootIndex)
    {
        for (var i = rootIndex + 1; i < syntax.Path.Count; i++)
        {
            var segment = syntax.Path[i];
            var name = segment.Name;
            // Only a name made of ASCII letters, digits, underscores and dots is replaced whole;
            // anything else, such as a percent escape, falls through to the argument and value
            // checks.
            if (name.ContainsCaret(offset) && name.Slice(text).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_.".AsSpan()) < 0)
                return new(
                    segment.Name,
                    null,
                    false,
                    null,
                    null,
                    new(syntax, rootIndex, i));

            var argument = ODataArgumentCompletion.Find(text, offset, segment);
            if (argument is { } bound)
                return new(
                    bound.Replacement,
                    null,
                    false,
                    null,
                    null,
                    new(syntax, rootIndex, i, bound));

            if (FindValue(syntax, text, offset, rootIndex, i) is { } valueCompletion)
                return valueCompletion;
        }

        var operation = syntax.Path[^1];
        var bindableEnd = operation.Arguments is { } arguments ? arguments.End : operation.Name.End;
        // The text from the bindable end to the caret must be exactly one slash, so X/ with the
        // caret after the slash qualifies while X// or X/ab does not.
        if (offset > bindableEnd && text.AsSpan(bindableEnd, offset - bindableEnd).SequenceEqual("/"))
            return new(
                new(offset, offset),
                null,
                false,
                null,
                null,
                new(syntax, rootIndex, syntax.Path.Count));
        return null;
    }

    public static ODataCompletionContext? FindValue(
        ODataUrlSyntax syntax,
        string text,
        int offset,
        int root,
        int index)
    {
        var current = syntax.Path[index];
        // Only applies when the caret is inside the argument list and the arguments were parsed;
        // only name=value pairs with a simple name on the left count.
        if (current.Arguments is not { } arguments || !arguments.ContainsCaret(offset) || current.ArgumentExpressions is not { } expressions)
            return null;
        foreach (var argument in expressions)
            if (argument is { Kind: ODataExpressionKind.NamedArgument, Left.Kind: ODataExpressionKind.Name })
            {
                var right = argument.Right;
                if (right is not null && right.Kind is ODataExpressionKind.Name or ODataExpressionKind.Literal or ODataExpressionKind.Missing
                    && offset >= argument.Head.End && offset <= right.Span.End)
                {
                    // A caret in the gap before the value starts replaces from the caret to the
                    // value's end rather than the whole value.
                    var span = offset >= right.Span.Start ? right.Span : new(offset, right.Span.End);
                    // A value beginning with @ is an OData parameter alias, so it gets no value
                    // completion.
                    if (span.Slice(text).StartsWith("@"))
                        return null;
                    return new(
                        span,
                        null,
                        false,
                        null,
                        null,
                        new(syntax, root, index, ValueParameter: Uri.UnescapeDataString(argument.Left.Head.Slice(text).ToString())));
                }
            }
        return null;
    }

    public QueryCompletion[] GetItems(
        DataverseODataSchema schema,
        string text,
        ReadOnlySpan<char> prefix,
        UrlSpan replacement,
        string method)
    {
        // At the root itself TryReceiver succeeds with no receiver, so unbound operations are
        // completed; a path that fails to bind yields nothing.
        if (!ODataParameterValues.TryReceiver(schema, Syntax, text, RootIndex, SegmentIndex, out var receiver))
            return [];
        // For a trailing-slash context SegmentIndex equals Path.Count, so the default segment is
        // used and GetNames sees no arguments.
        var segment = SegmentIndex < Syntax.Path.Count ? Syntax.Path[SegmentIndex] : default;
        if (ValueParameter is { } parameter)
        {
            if (!IsGet(method) || (!receiver.HasValue && schema.TryGetResource(segment.Name.Slice(text), out _)))
                return [];
            // The argument names already written narrow the overloads: only operations declaring
            // all of them contribute the type of the parameter being valued, which Complete turns
            // into URI-style boolean or enum literals.
            var keys = segment.ArgumentExpressions.Where(item => item.Kind == ODataExpressionKind.NamedArgument)
                .Select(item => Uri.UnescapeDataString(item.Left!.Head.Slice(text).ToString())).ToArray();
            var types = ODataParameterValues.Signatures(schema, segment.Name.Slice(text).ToString(), receiver, true)
                .Where(operation => ODataParameterValues.AcceptsNames(operation, keys))
                .SelectMany(operation => operation.Parameters)
                .Where(candidate => candidate.Name == parameter)
                .Select(candidate => candidate.Type);
            return ODataParameterValues.Complete(
                schema,
                types,
                Uri.UnescapeDataString(prefix.ToString()),
                replacement,
                false);
        }
        if (Argument is { } argument)
        {
            // Argument values are supported for function invocations only, as they are part of the URI.
            return IsGet(method)
                ? GetParameters(schema, segment.Name.Slice(text), receiver, argument, prefix)
                : [];
        }
        return GetNames(schema, receiver, prefix, replacement, method, segment.Arguments is not null);
    }

    public static QueryCompletion[] GetParameters(
        DataverseODataSchema schema,
        ReadOnlySpan<char> name,
        DataverseODataSchema.Resource? receiver,
        ODataArgumentCompletion argument,
        ReadOnlySpan<char> prefix)
        => [.. FindParameters(schema, name, receiver, argument.UsedNames, prefix, true)
            .Select(parameter => new QueryCompletion(
                parameter.Name,
                parameter.Type,
                argument.Replacement,
                argument.AppendEquals ? parameter.Name + "=" : parameter.Name,
                null,
                6))];

    /// <summary>
    /// Merges parameters across every overload of the named operation that matches the kind and
    /// receiver and declares all used names, keeping unused names that start with the prefix. Types
    /// of one name are joined, so x declared as Edm.String in one overload and Edm.Int32 in another
    /// becomes x with type Edm.String | Edm.Int32. At most 100 names come back.
    /// </summary>
    public static IEnumerable<DataverseODataSchema.Parameter> FindParameters(
        DataverseODataSchema schema,
        ReadOnlySpan<char> name,
        DataverseODataSchema.Resource? receiver,
        string[] usedNames,
        ReadOnlySpan<char> prefix,
        bool function)
    {
        var values = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var operation in schema.GetOperations(name, receiver is null))
            if (operation.IsFunction == function
                && schema.MatchesReceiver(operation, receiver)
                && usedNames.All(used => Array.Exists(operation.Parameters, parameter => parameter.Name == used)))
                foreach (var parameter in operation.Parameters)
                    if (parameter.Name.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && !usedNames.Contains(parameter.Name, StringComparer.Ordinal))
                    {
                        if (!values.TryGetValue(parameter.Name, out var types))
                            values.Add(parameter.Name, types = new(StringComparer.Ordinal));
                        types.Add(parameter.Type);
                    }
        return values.Take(100).Select(parameter => new DataverseODataSchema.Parameter(
            parameter.Key,
            string.Join(" | ", parameter.Value),
            true,
            false));
    }

    /// <summary>
    /// GET offers functions and POST offers actions; actions are skipped entirely once the segment
    /// already has parentheses.
    /// </summary>
    public static QueryCompletion[] GetNames(
        DataverseODataSchema schema,
        DataverseODataSchema.Resource? receiver,
        ReadOnlySpan<char> prefix,
        UrlSpan replacement,
        string method,
        bool hasArguments)
    {
        if (!SupportsMethod(method))
            return [];
        var function = IsGet(method);
        if (!function && hasArguments)
            return [];
        var result = new List<QueryCompletion>();
        var groups = schema.GetOperationGroups(receiver is null);
        foreach (var (name, operations) in groups)
        {
            // A name matches when the prefix starts either the full name or its part after the
            // last dot; for Ns.WhoAmI and prefix who, value is WhoAmI and qualified is true.
            var value = name.AsSpan()[(name.LastIndexOf('.') + 1)..];
            var qualified = value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            if (!qualified && !name.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            var matches = operations.Where(operation => operation.IsFunction == function
                && schema.MatchesReceiver(operation, receiver)).ToArray();
            if (matches.Length == 0)
                continue;
            // A function without parentheses yet gets name() when some overload takes no
            // parameters and name( otherwise; every other case inserts the bare name.
            var insert = function && !hasArguments && matches.Any(operation => operation.Parameters.Length == 0)
                ? name + "()"
                : function && !hasArguments ? name + "(" : name;
            var signature = string.Join(
                " | ",
                matches.Select(operation => FormatSignature(name, operation)).Distinct(StringComparer.Ordinal));
            // Functions rank 3 and actions 2; when only the short part of a dotted name matched,
            // that short part is passed as the last value.
            result.Add(new(
                name,
                signature,
                replacement,
                insert,
                null,
                function ? 3 : 2,
                qualified && value.Length != name.Length ? value.ToString() : null));
            if (result.Count == ODataCompletionContext.Limit)
                break;
        }

        return [.. result];
    }

    private static string FormatSignature(string name, DataverseODataSchema.Operation operation)
    {
        var parameters = string.Join(", ", operation.Parameters.Select(parameter => parameter.Name + ": " + parameter.Type));
        var signature = name + "(" + parameters + ")";
        return operation.Result is { } result ? signature + " → " + result.DisplayType : signature;
    }

    public static bool IsGet(string method) => method.Equals("GET", StringComparison.OrdinalIgnoreCase);
}
