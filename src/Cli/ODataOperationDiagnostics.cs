/*
 * Checks the parameters given to Dataverse OData operations against the schema's overloads:
 * function arguments written inside URL path segments, and action parameters sent as a JSON object
 * body. Both entry points find the operation's receiver and its candidate signatures through
 * ODataParameterValues. They then collect the supplied names into an ordinal dictionary, reporting
 * duplicates, and pass them to one shared overload matcher with a type check for each value. URL
 * values are checked as literal text, while JSON values are checked by element kind, recursing
 * into collections and complex shapes. A null result means either no problem was found or the
 * input could not be analysed.
 */
using System.Text.Json;

namespace BraneNia.Cli;

internal static class ODataOperationDiagnostics
{
    /// <summary>
    /// Walks each path segment from rootIndex onward and returns the first error found, or null
    /// when no segment fails.
    /// </summary>
    public static ODataUrlError? CheckFunctions(DataverseODataSchema schema,
        ODataUrlSyntax syntax, string text, int rootIndex)
    {
        for (var i = rootIndex; i < syntax.Path.Count; i++)
        {
            var segment = syntax.Path[i];
            // Only segments whose argument text closes with ")" or its percent-encoded form "%29"
            // are checked, so unterminated argument lists are skipped.
            if (segment.Arguments is not { } arguments
                || (!arguments.Slice(text).EndsWith(")")
                    && !arguments.Slice(text).EndsWith("%29")))
            {
                continue;
            }
            // At the root, a name that resolves as a resource means the parentheses hold a key, as
            // in accounts(...), not function arguments.
            if (i == rootIndex && schema.TryGetResource(segment.Name.Slice(text), out _))
            {
                continue;
            }
            if (!ODataParameterValues.TryReceiver(schema, syntax, text, rootIndex, i,
                out var receiver))
            {
                continue;
            }
            // The final argument is true here and false in CheckAction.
            var signatures = ODataParameterValues
                .Signatures(schema, segment.Name.Slice(text).ToString(), receiver, true)
                .ToArray();
            if (signatures.Length == 0)
            {
                continue;
            }
            var values = new Dictionary<string, ODataExpression>(StringComparer.Ordinal);
            foreach (var argument in segment.ArgumentExpressions
                ?? Array.Empty<ODataExpression>())
            {
                // Any argument that is not name=value, or whose value is missing, makes the whole
                // check give up and return null rather than an error.
                if (argument is not
                    {
                        Kind: ODataExpressionKind.NamedArgument,
                        Left: { } name,
                        Right: { Kind: not ODataExpressionKind.Missing } value
                    })
                {
                    return null;
                }
                // Names are percent-decoded, so an encoded name and its plain spelling count as
                // the same key and are caught as duplicates.
                var key = Decode(name.Head.Slice(text));
                if (!values.TryAdd(key, value))
                {
                    return new ODataUrlError(name.Head, "Parameter '"
                        + key + "' is specified more than once.");
                }
            }
            var message = CheckSignatures(signatures, values,
                (parameter, value) => UrlMismatch(schema, parameter, value, text));
            if (message is not null)
            {
                return new ODataUrlError(arguments, message);
            }
        }
        return null;
    }

    /// <summary>
    /// Only the last path segment is considered, and it must carry no parentheses. The body must at
    /// least start with "{" and end with "}" after trimming before any parsing is tried.
    /// </summary>
    public static ODataUrlError? CheckAction(DataverseODataSchema schema,
        ODataUrlSyntax syntax, string text, int rootIndex, string body)
    {
        var last = syntax.Path.Count - 1;
        if (last < rootIndex
            || syntax.Path[last] is not
            {
                Name: var nameSpan,
                Arguments: null
            }
            || !body.AsSpan().Trim().StartsWith("{")
            || !body.AsSpan().TrimEnd().EndsWith("}")
            || !ODataParameterValues.TryReceiver(schema, syntax, text, rootIndex, last,
                out var receiver))
        {
            return null;
        }
        var signatures = ODataParameterValues
            .Signatures(schema, nameSpan.Slice(text).ToString(), receiver, false).ToArray();
        if (signatures.Length == 0)
        {
            return null;
        }
        // A body that fails to parse as JSON yields null instead of an error.
        try
        {
            using var document = JsonDocument.Parse(body);
            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!values.TryAdd(property.Name, property.Value))
                {
                    return new ODataUrlError(nameSpan, "Parameter '" + property.Name
                        + "' is specified more than once.");
                }
            }
            var message = CheckSignatures(signatures, values,
                (parameter, value) => JsonMismatch(schema, parameter.Type, value,
                    parameter.Nullable, parameter.Name));
            return message is null ? null : new ODataUrlError(nameSpan, message);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries each overload whose names fit the supplied keys. The first overload whose parameters
    /// all pass ends the search with null. A parameter that is absent is accepted when it is
    /// nullable or optional. For each failed overload, only its first message is kept.
    /// </summary>
    static string? CheckSignatures<T>(DataverseODataSchema.Operation[] signatures,
        Dictionary<string, T> values, Func<DataverseODataSchema.Parameter, T, string?> checkValue)
    {
        var errors = new List<string>();
        foreach (var signature in signatures)
        {
            if (!ODataParameterValues.AcceptsNames(signature, values.Keys))
            {
                continue;
            }
            string? message = null;
            foreach (var parameter in signature.Parameters)
            {
                if (values.TryGetValue(parameter.Name, out var value))
                {
                    message = checkValue(parameter, value);
                }
                else if (!parameter.Nullable && !parameter.Optional)
                {
                    message = "Required parameter '" + parameter.Name + "' is missing.";
                }
                if (message is not null)
                {
                    break;
                }
            }
            if (message is null)
            {
                return null;
            }
            errors.Add(message);
        }
        // No overload accepted the names. The first supplied key that appears in no overload's
        // parameters is reported as unknown; otherwise a generic message is used.
        if (errors.Count == 0)
        {
            var unknown = values.Keys.FirstOrDefault(name => signatures.All(signature =>
                !Array.Exists(signature.Parameters, parameter => parameter.Name == name)));
            return unknown is null
                ? "The supplied parameters do not match any overload."
                : "Unknown parameter '" + unknown + "'.";
        }
        // When every failing overload gives the same message, that message is reported; e.g. two
        // overloads that both lack 'x' yield "Required parameter 'x' is missing.", while differing
        // messages collapse into the generic one.
        return errors.All(error => error == errors[0])
            ? errors[0]
            : "No overload accepts the supplied parameter values.";
    }

    /// <summary>
    /// Judges a URL literal against a parameter type and returns an error message, or null when the
    /// value is acceptable.
    /// </summary>
    static string? UrlMismatch(DataverseODataSchema schema,
        DataverseODataSchema.Parameter parameter, ODataExpression expression, string text)
    {
        var span = expression.Span;
        var value = Decode(span.Slice(text));
        // Placeholders, '@' parameter aliases and templated text containing "{{" cannot be checked
        // here, so they pass.
        if (expression.Kind == ODataExpressionKind.Placeholder
            || value.StartsWith('@')
            || value.Contains("{{", StringComparison.Ordinal))
        {
            return null;
        }
        if (value == "null")
        {
            return parameter.Nullable ? null : Expected(parameter.Name, parameter.Type);
        }
        if (schema.GetEnum(parameter.Type) is { } definition)
        {
            // An enum literal must look like Ns.Color'Red'. Here the quote sits at index 8, and
            // quote > 0 demands a type prefix. "Ns.Color" must resolve to the same enum
            // definition, and "Red" must be one of its members.
            var quote = value.IndexOf('\'');
            return quote > 0 && value.EndsWith('\'') && quote < value.Length - 1
                && schema.FindEnum(value.AsSpan(0, quote)) == definition
                && IsEnumValue(definition, value[(quote + 1)..^1])
                    ? null
                    : Expected(parameter.Name, parameter.Type);
        }
        // Types not listed here pass. For Edm.String, only surrounding quotes are required, so a
        // lone "'" fails the length check.
        bool ok = parameter.Type switch
        {
            "Edm.Boolean" => value is "true" or "false",
            "Edm.Guid" => Guid.TryParseExact(value, "D", out _),
            "Edm.String" => value.Length >= 2 && value[0] == '\''
                && value[^1] == '\'',
            "Edm.Int32" => int.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,
                out _),
            _ => true
        };
        return ok ? null : Expected(parameter.Name, parameter.Type);
    }

    /// <summary>
    /// path starts as the parameter name and grows with "[]" and ".property", so a message points
    /// at the nested value that failed.
    /// </summary>
    static string? JsonMismatch(DataverseODataSchema schema, string type,
        JsonElement value, bool nullable, string path)
    {
        // Templated strings are accepted before any type check, even where the type is not a
        // string.
        if (value.ValueKind == JsonValueKind.String
            && value.GetString()!.Contains("{{", StringComparison.Ordinal))
        {
            return null;
        }
        // Each array item is checked against the element type with the same nullability, and the
        // first failing item's message is returned.
        if (ODataParameterValues.TryCollectionElement(type, out var element))
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                return Expected(path, type);
            }
            foreach (var item in value.EnumerateArray())
            {
                if (JsonMismatch(schema, element!, item, nullable, path + "[]") is { } message)
                {
                    return message;
                }
            }
            return null;
        }
        if (value.ValueKind == JsonValueKind.Null)
        {
            return nullable ? null : Expected(path, type);
        }
        if (schema.GetEnum(type) is { } definition)
        {
            return value.ValueKind == JsonValueKind.String
                && IsEnumValue(definition, value.GetString()!)
                ? null
                : Expected(path, type);
        }
        if (schema.GetShape(type) is { } complex)
        {
            if (value.ValueKind != JsonValueKind.Object)
            {
                return Expected(path, type);
            }
            // A string "@odata.type" may choose a derived shape through ResolveShape. Object
            // properties that match no column of that shape are not checked, and matched
            // properties are checked as nullable.
            var odataType = value.TryGetProperty("@odata.type", out var declaredType)
                && declaredType.ValueKind == JsonValueKind.String
                ? declaredType.GetString()
                : null;
            var shape = ODataParameterValues.ResolveShape(schema, type, odataType);
            foreach (var property in value.EnumerateObject())
            {
                foreach (var column in shape.Columns)
                {
                    if (column.Name == property.Name
                        && JsonMismatch(schema, column.Type, property.Value, true,
                            path + "." + property.Name) is { } message)
                    {
                        return message;
                    }
                }
            }
            return null;
        }
        // Edm.Int32 needs a JSON number that fits in an int, so 1.5 and 3000000000 both fail.
        // Types not listed here pass.
        bool scalar = type switch
        {
            "Edm.Boolean" => value.ValueKind is
                JsonValueKind.True or JsonValueKind.False,
            "Edm.String" => value.ValueKind == JsonValueKind.String,
            "Edm.Guid" => value.ValueKind == JsonValueKind.String
                && value.TryGetGuid(out _),
            "Edm.Int32" => value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out _),
            _ => true
        };
        return scalar ? null : Expected(path, type);
    }

    /// <summary>
    /// Accepts an exact member name, or, for flags enums, a comma-separated list whose trimmed
    /// parts are all members; e.g. "A, B" passes when both A and B are members.
    /// </summary>
    static bool IsEnumValue(DataverseODataSchema.EnumType definition, string value)
        => definition.Members.Contains(value, StringComparer.Ordinal)
            || definition.IsFlags
            && value.Contains(',')
            && value.Split(',', StringSplitOptions.TrimEntries)
                .All(member => definition.Members.Contains(member, StringComparer.Ordinal));

    static string Expected(string name, string type)
        => $"Parameter '{name}' expects a value of type '{type}'.";

    /// <summary>
    /// Percent-decodes text with Uri.UnescapeDataString, so "%27" becomes "'".
    /// </summary>
    static string Decode(ReadOnlySpan<char> text) => Uri.UnescapeDataString(text.ToString());
}
