using System.Text.Json;

namespace BraneNia.Cli;

/// <summary>
/// The caret in an OData action or function body. Object keys suggest the
/// parameters of the bound operation or the members of a nested value's
/// declared type. Values suggest candidates of their declared type, and a
/// discriminator's value suggests the concrete types it may name.
/// </summary>
readonly record struct ODataActionBodyCompletion(
    UrlSpan Replacement,
    string Prefix,
    bool HasColon,
    bool Quoted,
    string[] UsedNames,
    ODataActionBodyCompletion.Step[]? Path = null,
    bool IsValue = false,
    string? DeclaredType = null,
    string[]? RootNames = null)
{
    /// <summary>An element's path within complex-valued bodies: a property
    /// name or a collection element step. OwnerType is the type named by the
    /// discriminator of the object holding the property.</summary>
    internal readonly record struct Step(string? Name, string? OwnerType);

    /// <summary>
    /// Locates the caret within the body, descending only through the
    /// enclosing complex-value chain; null outside the outermost object.
    /// </summary>
    public static ODataActionBodyCompletion? Find(string body, int caret)
    {
        var opening = SkipWhitespace(body, 0);
        if (opening >= body.Length || body[opening] != '{' || caret <= opening)
        {
            return null;
        }
        return FindObject(body, caret, opening, 0);
    }

    /// <summary>Parses the object starting at its '{' and reports a caret
    /// inside its name or value; entering a value object or array extends the
    /// path. Null means the caret is not here.</summary>
    private static ODataActionBodyCompletion? FindObject(string body, int caret, int index, int depth)
    {
        if (depth >= MaxDepth)
        {
            return null;
        }
        UrlSpan? span = null;
        var prefix = "";
        var hasColon = false;
        var quoted = false;
        var names = new List<string>();
        string? typeName = null;
        string? direct = null;
        ODataActionBodyCompletion? nested = null;
        do
        {
            var commaSeparator = index + 1;
            index = SkipWhitespace(body, commaSeparator);
            if (index >= body.Length || body[index] == '}')
            {
                if (!span.HasValue && caret >= commaSeparator && caret <= index)
                {
                    span = new UrlSpan(caret, caret);
                }
                break;
            }
            var nameStart = index;
            var isQuotedName = body[index] == '"';
            var nameEnd = isQuotedName ? ReadString(body, index) : ReadBareName(body, index);
            if (nameStart == nameEnd)
            {
                break;
            }
            var colon = SkipWhitespace(body, nameEnd);
            var hasNameColon = colon < body.Length && body[colon] == ':';
            if (caret >= nameStart && caret <= nameEnd)
            {
                span = new UrlSpan(nameStart, nameEnd);
                quoted = isQuotedName;
                hasColon = hasNameColon;
                prefix = body[(nameStart + (isQuotedName && caret > nameStart ? 1 : 0))..
                    (isQuotedName && caret == nameEnd && nameEnd > nameStart + 1 && body[nameEnd - 1] == '"' ? nameEnd - 1 : caret)];
            }
            if (!hasNameColon)
            {
                break;
            }
            index = ReadValue(body, colon + 1);
            var name = isQuotedName ? DecodeString(body[nameStart..nameEnd]) : body[nameStart..nameEnd];
            if (name is not null)
            {
                // The name under the caret is not a completed name.
                if (span is null || span.Value.Start != nameStart)
                {
                    names.Add(name);
                }
                var valueStart = SkipWhitespace(body, colon + 1);
                if (name == Discriminator && valueStart < index)
                {
                    typeName = DecodeString(body[valueStart..index]);
                }
                if (caret > colon && caret <= index)
                {
                    nested = FindValue(body, caret, colon + 1, index, depth + 1);
                    direct = name;
                }
            }
        } while (index != body.Length && body[index] == ',');
        if (nested is { } value)
        {
            // Prepend this object's member to the value's path so it runs from
            // the action root inward: each member name, then each collection
            // element step, carrying the owner of every property.
            return value with
            {
                Path = [new Step(direct, typeName), .. value.Path ?? []],
                RootNames = [.. names],
            };
        }
        if (span is not { } found)
        {
            return null;
        }
        return new ODataActionBodyCompletion(found, prefix, hasColon, quoted, [.. names], DeclaredType: typeName);
    }

    /// <summary>Parses a value and finds the caret inside it: a nested object
    /// or array is parsed recursively, any other value is the suggestion
    /// target. Null means the caret is not in this value.</summary>
    private static ODataActionBodyCompletion? FindValue(string body, int caret, int start, int end, int depth)
    {
        if (depth >= MaxDepth)
        {
            return null;
        }
        start = SkipWhitespace(body, start);
        // A caret before an opening bracket is outside the value.
        if (start < end && (body[start] == '[' || body[start] == '{') && caret <= start)
        {
            return null;
        }
        // A nested object is parsed as an object of its own.
        if (caret > start && start < end && body[start] == '{')
        {
            return FindObject(body, caret, start, depth + 1);
        }
        // The array element holding the caret is parsed as a value of its own.
        if (caret > start && start < end && body[start] == '[')
        {
            var element = start + 1;
            while (element <= caret && element <= end)
            {
                var elementEnd = ReadValue(body, element, ']');
                if (caret <= elementEnd)
                {
                    if (FindValue(body, caret, element, elementEnd, depth + 1) is not { } inElement)
                    {
                        return null;
                    }
                    // An element step marks the collection.
                    return inElement with
                    {
                        Path = [new Step(null, null), .. inElement.Path ?? []],
                    };
                }
                if (elementEnd >= end || body[elementEnd] != ',')
                {
                    break;
                }
                element = elementEnd + 1;
            }
            return null;
        }
        while (end > start && char.IsWhiteSpace(body[end - 1]))
        {
            end--;
        }
        // A caret past the value's end is not in it.
        if (end > start && caret > end)
        {
            return null;
        }
        // A placeholder in double braces is template text.
        if (start < end && body.AsSpan(start).StartsWith("{{"))
        {
            return null;
        }
        var replacement = caret < start ? new UrlSpan(caret, end) : new UrlSpan(start, Math.Max(end, caret));
        var prefix = caret > start ? body[start..Math.Min(caret, end)] : "";
        return new ODataActionBodyCompletion(replacement, prefix, false, false, [], IsValue: true);
    }

    public QueryCompletion[] GetItems(DataverseODataSchema schema, ODataUrlSyntax syntax, string target, int rootIndex)
    {
        var index = syntax.Path.Count - 1;
        if (index < rootIndex || syntax.Path[index].Arguments is not null
            || !ODataParameterValues.TryReceiver(schema, syntax, target, rootIndex, index, out var receiver))
        {
            return [];
        }
        var bound = syntax.Path[index].Name.Slice(target).ToString();
        var path = Path;
        if (path is not { Length: > 0 })
        {
            return PropertyItems(ODataOperationCompletion.FindParameters(schema, bound, receiver, UsedNames, Prefix, false));
        }
        var rootNames = RootNames ?? [];
        var types = ODataParameterValues.Signatures(schema, bound, receiver, false).Where(operation => ODataParameterValues.AcceptsNames(operation, rootNames)).SelectMany(operation => operation.Parameters)
            .Where(parameter => parameter.Name == path[0].Name).Select(parameter => parameter.Type);
        // A discriminator's value completes the concrete types of its object.
        var descent = IsValue && path.Length > 1 && path[^1].Name == Discriminator
            ? path.Length - 1
            : path.Length;
        for (var depth = 1; depth < descent; depth++)
        {
            var step = path[depth];
            types = types.Select(type => ChildType(schema, type, step)).OfType<string>();
        }
        if (descent < path.Length)
        {
            return TypeItems(schema, types);
        }
        if (IsValue)
        {
            return ODataParameterValues.Complete(schema, types, Prefix, Replacement, true);
        }
        // An object's member suggestions come from its declared type.
        var declared = DeclaredType;
        var properties = types.Select(type => ODataParameterValues.ResolveShape(schema, type, declared)).OfType<DataverseODataSchema.EntityShape>().SelectMany(BodyProperties);
        return PropertyItems(properties);
    }

    /// <summary>One object's candidate members: an entity also names its
    /// type, mirroring the discriminator the body's own object carries.</summary>
    private static IEnumerable<DataverseODataSchema.Parameter> BodyProperties(DataverseODataSchema.EntityShape shape)
    {
        if (shape.IsEntity)
        {
            yield return new DataverseODataSchema.Parameter("@odata.type", "Dataverse entity type", true);
        }
        foreach (var column in shape.Columns)
        {
            yield return new DataverseODataSchema.Parameter(column.Name, column.Type, true);
        }
    }

    /// <summary>The concrete types a discriminator value may name, matched by
    /// their short or full name and keeping the typed quote and hash.</summary>
    private QueryCompletion[] TypeItems(DataverseODataSchema schema, IEnumerable<string> types)
    {
        var typed = Prefix.Trim('"');
        var hashed = typed.StartsWith('#');
        if (hashed)
        {
            typed = typed[1..];
        }
        var opening = Prefix.StartsWith('"') ? "\"" : "";
        var closing = Prefix.Length > 1 && Prefix.EndsWith('"') ? "\"" : "";
        if (hashed)
        {
            opening += "#";
        }
        var items = new List<QueryCompletion>();
        var shapes = types.Distinct(StringComparer.Ordinal)
            .SelectMany(type => schema.GetConcreteEntityTypes(type))
            .DistinctBy(shape => shape.Name, StringComparer.Ordinal);
        foreach (var shape in shapes)
        {
            var shortName = shape.Name[(shape.Name.LastIndexOf('.') + 1)..];
            var matchesShort = shortName.StartsWith(typed, StringComparison.OrdinalIgnoreCase);
            if (matchesShort || shape.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            {
                var insert = JsonSerializer.Serialize((hashed ? "#" : "") + shape.Name, ODataLanguageServer.ProtocolJson.Default.String);
                items.Add(new QueryCompletion(shortName, shape.Name, Replacement, insert, "table", 7, opening + (matchesShort ? shortName : shape.Name) + closing, null, true));
                if (items.Count == MaxItems)
                {
                    break;
                }
            }
        }
        return [.. items];
    }

    /// <summary>Member names matching the typed prefix that the object does
    /// not hold yet.</summary>
    private QueryCompletion[] PropertyItems(IEnumerable<DataverseODataSchema.Parameter> properties)
    {
        var (replacement, prefix, hasColon, quoted, used, _, _, _, _) = this;
        return properties
            .Where(parameter => parameter.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !used.Contains(parameter.Name, StringComparer.Ordinal))
            .DistinctBy(parameter => parameter.Name, StringComparer.Ordinal)
            .Take(MaxItems)
            .Select(parameter =>
            {
                var quotedName = JsonSerializer.Serialize(parameter.Name, ODataLanguageServer.ProtocolJson.Default.String);
                return new QueryCompletion(parameter.Name, parameter.Type, replacement, hasColon ? quotedName : quotedName + ": ", null, 10, quoted ? quotedName : parameter.Name, null, true);
            })
            .ToArray();
    }

    /// <summary>The declared type one step further down; null when the step
    /// does not apply to the type.</summary>
    private static string? ChildType(DataverseODataSchema schema, string type, Step step)
    {
        if (step.Name is null)
        {
            return ODataParameterValues.TryCollectionElement(type, out var element) ? element : null;
        }
        if (ODataParameterValues.ResolveShape(schema, type, step.OwnerType) is not { } shape)
        {
            return null;
        }
        foreach (var column in shape.Columns)
        {
            if (column.Name == step.Name)
            {
                return column.Type;
            }
        }
        return null;
    }

    private static int ReadValue(string text, int index, char closing = '}')
    {
        int depth = 0;
        while (index < text.Length)
        {
            var current = text[index];
            // The enclosing object's own close ends an unterminated value.
            if (depth == 0 && (current == ',' || current == closing))
            {
                break;
            }
            if (current == '"')
            {
                index = ReadString(text, index);
            }
            else
            {
                if (current == '[' || current == '{')
                {
                    depth++;
                }
                if (current == ']' || current == '}')
                {
                    depth--;
                }
                index++;
            }
        }
        return index;
    }

    private static int ReadString(string text, int start)
    {
        var index = start + 1;
        while (index < text.Length)
        {
            // A string never spans lines; an unterminated final string must
            // not swallow the rest of the form.
            if (text[index] == '\n')
            {
                break;
            }
            var current = text[index++];
            if (current == '\\' && index < text.Length)
            {
                index++;
            }
            else if (current == '"')
            {
                break;
            }
        }
        return index;
    }

    private static int ReadBareName(string text, int index)
    {
        while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] == '_'))
        {
            index++;
        }
        return index;
    }

    private static int SkipWhitespace(string text, int index)
    {
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            index++;
        }
        return index;
    }

    /// <summary>Decodes a JSON string's escapes; null when it is no string.</summary>
    private static string? DecodeString(string text)
    {
        try
        {
            return JsonSerializer.Deserialize(text, ODataLanguageServer.ProtocolJson.Default.String);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The deepest object nesting the body parse descends into.</summary>
    private const int MaxDepth = 64;

    /// <summary>The member naming an object's concrete type.</summary>
    private const string Discriminator = "@odata.type";

    /// <summary>The most suggestions one request returns.</summary>
    private const int MaxItems = 100;
}
