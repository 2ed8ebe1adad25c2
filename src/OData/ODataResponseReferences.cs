/*
 * Resolves {{request.response.body...}} and {{request.response.headers...}} references against
 * captured responses for request sending, guard checks, previews and editor completion. Selections
 * parse the selector into steps (ParsePath or ParseHeader), stream the stored body through a
 * JsonTextReader subclass and let WriteSelection copy only the matching tokens into a bounded
 * writer. Substitute splices the results into JSON bodies, URLs or headers with context checks and
 * a final JSON reparse; SubstituteGuard and SelectScalar produce bare scalars, with
 * GuardNumberTextReader keeping number text exact. Preview caps both body characters read and text
 * shown, and DescribePath reports keys and array elements at a path, keeping partial results when
 * parsing fails. State lives only in the nested reader and writer instances created per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.OData
{
    /// <summary>
    /// Pure parser/materializer for response placeholders over already-bound non-secret request text.
    /// </summary>
    internal static class ODataResponseReferences
    {
        #region Constants
        // Bounded-memory input/output limit for one response expression. Guard strings are UTF-16 chars.
        private const int ExpansionLimit = 4 * 1024 * 1024;
        /// <summary>
        /// Replaces ExpansionLimit when Substitute runs with target set, so URL and header values
        /// stay far shorter.
        /// </summary>
        private const int UrlExpansionLimit = 32 * 1024;

        /// <summary>
        /// A placeholder is {{ followed by at least one non-brace character and }}; the \s* parts
        /// keep outer spaces out of group 1.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(
            @"\{\{\s*([^{}]+?)\s*\}\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is the request name, group 2 body or headers (case-sensitive, matching the ==
        /// tests below), group 3 the selector tail; get.response.headers.ETag gives get, headers
        /// and .ETag.
        /// </summary>
        private static readonly Regex Prefix = new Regex(
            @"^([A-Za-z_][A-Za-z0-9_]*)\.response\.(body|headers)(.*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// \G pins the match to the offset given to Match, so ParsePath reads an identifier right
        /// after a '.', and DescribePath can test whether a whole key is an identifier.
        /// </summary>
        private static readonly Regex Identifier = new Regex(@"\G[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        #endregion

        #region Support Types

        /// <summary>
        /// Thrown by PreviewText once output is full; Preview catches it and returns the partial
        /// text with a note.
        /// </summary>
        private sealed class PreviewTruncatedException : Exception { }
        /// <summary>
        /// Thrown by PreviewReader once the input budget is spent; Preview catches it and reports
        /// no preview.
        /// </summary>
        private sealed class PreviewReadLimitException : Exception { }

        #endregion

        #region Scalar Guard API

        /// <summary>
        /// Selects a single scalar value from a captured response for guard evaluation.
        /// </summary>
        internal static JToken SelectScalar(string expression,
            Func<string, ODataCapturedResponse?> resolver, Action<ODataCapturedResponse> onCaptureUsed,
            CancellationToken token)
        {
            // Failures are typed: a missing capture, a missing or wrong-typed selector, invalid
            // JSON and a non-scalar each have their own exception, while bad syntax stays a
            // FormatException.
            token.ThrowIfCancellationRequested();
            Match m = Prefix.Match(expression);
            if (!m.Success) throw new FormatException("Unsupported response expression.");
            ODataCapturedResponse response = resolver(m.Groups[1].Value)
                ?? throw new ODataMissingCaptureException();
            // Reported before selecting, so the capture counts as used even if selection fails.
            onCaptureUsed(response);
            JToken selected;
            if (m.Groups[2].Value == "headers")
            {
                string header = ParseHeader(m.Groups[3].Value, expression);
                string raw;
                // Credential headers are answered like a missing header, so this method does not
                // return their values.
                if (ODataCapturedResponse.IsCredentialHeader(header) || !response.Headers.TryGetValue(header, out raw))
                    throw new ODataScalarSelectionException(ODataAssertionErrorKind.SelectorMissingOrWrongType);
                selected = new JValue(raw);
            }
            else
            {
                List<(string Key, int Index)> path = ParsePath(m.Groups[3].Value, expression);
                // GuardNumberTextReader rewrites strings as "s:..." and numbers as "n:..."
                // strings, so numbers survive the JToken round trip with their exact digits, e.g.
                // 1.10 stays 1.10 rather than becoming a double.
                using (var disk = new GuardNumberTextReader(response.OpenBody(), token))
                using (var reader = new CancellableJsonReader(disk, token))
                using (var text = new BoundedJsonText())
                using (var writer = new JsonTextWriter(text))
                    try
                    {
                        // The final true makes WriteSelection look for "s:"+key, because property
                        // names were prefixed too.
                        if (!reader.Read() || !WriteSelection(reader, writer, path, 0, false, true))
                            throw new ODataScalarSelectionException(ODataAssertionErrorKind.SelectorMissingOrWrongType);
                        // A second top-level token means the body is not one JSON value.
                        if (reader.Read()) throw new JsonReaderException("Extra content after JSON value.");
                        using (JsonTextReader scalar = new JsonTextReader(new StringReader(text.ToString()))
                            { DateParseHandling = DateParseHandling.None })
                            selected = JToken.ReadFrom(scalar);
                    }
                    catch (JsonException) { throw new ODataScalarSelectionException(ODataAssertionErrorKind.InvalidJson); }
                    // Unwraps the encoding: "n:" becomes a JRaw holding the number text, "s:" a
                    // plain string; true, false and null were never wrapped and keep their own
                    // types.
                    if (selected.Type == JTokenType.String)
                    {
                        string encoded = selected.Value<string>();
                        if (encoded.StartsWith("n:", StringComparison.Ordinal)) selected = new JRaw(encoded.Substring(2));
                        else if (encoded.StartsWith("s:", StringComparison.Ordinal)) selected = new JValue(encoded.Substring(2));
                        else throw new FormatException("Invalid response scalar.");
                    }
            }
            // Objects and arrays, including any [*] result, are not scalars.
            if (selected.Type != JTokenType.String && selected.Type != JTokenType.Raw &&
                selected.Type != JTokenType.Integer &&
                selected.Type != JTokenType.Float && selected.Type != JTokenType.Boolean &&
                selected.Type != JTokenType.Null)
                throw new ODataScalarSelectionException(ODataAssertionErrorKind.NonScalar);
            return selected;
        }
        /// <summary>
        /// Replaces each placeholder with the bare scalar from SelectScalar: numbers as their
        /// original text, strings without quotes or escaping, booleans and null as true, false,
        /// null. Example: {{a.response.body.$.count}} &gt; 2 with count 3.50 gives 3.50 &gt; 2.
        /// </summary>
        internal static string SubstituteGuard(string text,
            Func<string, ODataCapturedResponse?> resolver, Action<ODataCapturedResponse> onCaptureUsed,
            CancellationToken token)
        {
            var result = new StringBuilder();
            int copied = 0;
            foreach (Match m in Placeholder.Matches(text))
            {
                token.ThrowIfCancellationRequested(); JToken value = SelectScalar(m.Groups[1].Value.Trim(), resolver, onCaptureUsed, token);
                // Scalar uses its second argument only in its error message.
                string raw = value.Type == JTokenType.Raw ? value.ToString() : Scalar(value, "response");
                // Summed in long so lengths near int.MaxValue cannot wrap; the gap text and the
                // value are counted before either is appended.
                if (result.Length + (long)(m.Index - copied) + raw.Length > ExpansionLimit)
                    throw new FormatException("Guard value is too large.");
                result.Append(text, copied, m.Index - copied).Append(raw); copied = m.Index + m.Length;
            }
            if (result.Length + (long)(text.Length - copied) > ExpansionLimit) throw new FormatException("Guard value is too large.");
            return result.Append(text, copied, text.Length - copied).ToString();
        }
        #endregion

        #region Substitution
        /// <param name="text">The text being scanned for placeholders (JSON or raw text).</param>
        /// <param name="json">
        /// True when <paramref name="text"/> is a JSON body; false for URLs/headers, where values are
        /// substituted verbatim (the JSON quote state is not tracked).
        /// </param>
        /// <param name="resolver">Resolves a request name to its captured response.</param>
        /// <param name="onCaptureUsed">Called for each captured response that is used.</param>
        /// <param name="target">
        /// Sending-context URL/header values; a query alias immediately before &amp; expands to rendered members.
        /// </param>
        /// <param name="cancellationToken">Cancellation supplied by the caller (e.g. the send timeout).</param>
        public static string Substitute(string text, bool json,
            Func<string, ODataCapturedResponse?> resolver, Action<ODataCapturedResponse> onCaptureUsed,
            bool target = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Builds the result from literal text plus one expansion per placeholder, whose form
            // depends on target, json and whether the placeholder sits inside a JSON string.
            var builder = new StringBuilder();
            // End of the last placeholder; it stays 0 only when nothing matched, since every match
            // is at least five characters, and the checks after the loop rely on that.
            int copied = 0;
            // JSON string state carried over the literal text between placeholders; placeholder
            // text itself is not scanned, so a selector like ["x"] does not flip it.
            bool inString = false, escaped = false;
            foreach (Match match in Placeholder.Matches(text))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: in {"id":"{{r.response.body.$.id}}"} the gap {"id":" holds three
                // quotes, so the placeholder is inside a string.
                if (json)
                    for (int i = copied; i < match.Index; i++)
                    {
                        char ch = text[i];
                        if (inString && escaped) escaped = false;
                        else if (inString && ch == '\\') escaped = true;
                        else if (ch == '"') inString = !inString;
                    }
                builder.Append(text, copied, match.Index - copied);
                string expression = match.Groups[1].Value.Trim();
                Match parsed = Prefix.Match(expression);
                if (!parsed.Success)
                    throw new FormatException("Unsupported response expression '" + expression
                        + "'. Use name.response.body.$ or name.response.headers.Header-Name.");
                // A null from the resolver means no capture exists under that request name.
                ODataCapturedResponse response = resolver(parsed.Groups[1].Value)
                    ?? throw new FormatException("No captured response for request '"
                        + parsed.Groups[1].Value + "'. Run that named request first.");
                // A header becomes a string JValue and the body selection a JToken; a [*] step
                // yields a JArray.
                JToken token = Select(response, parsed.Groups[2].Value, parsed.Groups[3].Value, expression,
                    cancellationToken);
                // Branches in order: query-alias array in target mode, plain text outside JSON
                // (strings unquoted, objects and arrays throw), inside a JSON string, or a whole
                // JSON value.
                string value;
                // Every array item must be a scalar (Scalar throws otherwise) before the compact
                // array is percent-encoded, e.g. [1,2] becomes %5B1%2C2%5D.
                if (target && token is JArray && IsQueryAliasValue(text, match))
                {
                    foreach (JToken item in (JArray)token) Scalar(item, expression);
                    value = Uri.EscapeDataString(((JArray)token).ToString(Formatting.None)); // one UTF-8 query member
                }
                else if (!json) value = Scalar(token, expression);
                else if (inString)
                {
                    // After a backslash the first inserted character would be read as an escape,
                    // so the placeholder is refused.
                    if (escaped) throw new FormatException(
                        "Response reference '" + expression + "' cannot follow a JSON escape character.");
                    // -1 means the string never closes; a ':' after the closing quote, past
                    // spaces, marks the string as an object key.
                    int stringEnd = FindStringEnd(text, match.Index + match.Length); // bounded by the text
                    int afterString = stringEnd + 1;
                    while (afterString < text.Length && char.IsWhiteSpace(text[afterString])) afterString++;
                    if (stringEnd < 0 || (afterString < text.Length && text[afterString] == ':'))
                        throw new FormatException("Response reference '" + expression
                            + "' cannot occur in a JSON property name or unterminated string.");
                    // JsonConvert.ToString returns a quoted, escaped literal; removing the outer
                    // quotes leaves text that fits between the existing ones, e.g. say "hi"
                    // becomes say \"hi\".
                    string quoted = JsonConvert.ToString(Scalar(token, expression));
                    value = quoted.Substring(1, quoted.Length - 2);
                }
                else
                {
                    // Outside a string the placeholder must be a whole value: before it, past
                    // spaces, only ':', '[', ',' or the start; after it only ',', ']', '}' or the
                    // end. {"n": {{...}} } passes, {"n": 1{{...}}} does not.
                    int before = match.Index - 1;
                    while (before >= 0 && char.IsWhiteSpace(text[before])) before--;
                    int after = match.Index + match.Length;
                    while (after < text.Length && char.IsWhiteSpace(text[after])) after++;
                    if ((before >= 0 && ":[,".IndexOf(text[before]) < 0) ||
                        (after < text.Length && ",]}".IndexOf(text[after]) < 0))
                        throw new FormatException("Response reference '" + expression
                            + "' must be an entire JSON value, not a property name or partial value.");
                    // Objects and arrays are allowed in value position and go in as compact JSON;
                    // strings keep their quotes.
                    value = token.ToString(Formatting.None);
                }
                // Runs once per placeholder, after the value is built and before the size check,
                // so a capture used twice is reported twice.
                onCaptureUsed(response);
                // Checked before each append; literal text between placeholders is only counted by
                // the check after the trailing copy.
                if (builder.Length + value.Length > (target ? UrlExpansionLimit : ExpansionLimit))
                    throw new FormatException("The expanded request value is too large. Select fewer response values.");
                builder.Append(value);
                copied = match.Index + match.Length;
            }
            // One trailing copy, not per match: copying after each replacement would cost O(m * n).
            builder.Append(text, copied, text.Length - copied);
            if (copied != 0 && builder.Length > (target ? UrlExpansionLimit : ExpansionLimit))
                throw new FormatException("The expanded request value is too large. Select fewer response values.");
            string result = builder.ToString();
            // The finished body is reparsed with date parsing off and must be exactly one JSON
            // value; the parser error becomes the inner exception.
            if (json && copied != 0)
            {
                try
                {
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(result))
                        { DateParseHandling = DateParseHandling.None })
                    { JToken.ReadFrom(reader); if (reader.Read()) throw new JsonReaderException("Extra content after JSON value."); }
                }
                catch (JsonException incorrect)
                {
                    throw new FormatException(
                        "Response substitutions must form a valid JSON body with placeholders only in value positions.",
                        incorrect);
                }
            }
            return result;
        }

        private static bool IsQueryAliasValue(string target, Match placeholder)
        {
            int question = target.IndexOf('?');
            if (question < 0 || question >= placeholder.Index) return false;
            int after = placeholder.Index + placeholder.Length;
            if (after < target.Length && target[after] != '&') return false;
            int member = question + 1;
            char quote = '\0';
            // Quote tracking stops an '&' inside a quoted literal such as 'a&b' from starting a
            // new member.
            for (int i = member; i < placeholder.Index; i++)
            {
                char ch = target[i];
                if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch == '\'' || ch == '"') quote = ch;
                else if (ch == '&') member = i + 1;
            }
            return quote == '\0' && Regex.IsMatch(
                target.Substring(member, placeholder.Index - member), @"\A@[A-Za-z_][A-Za-z0-9_]*=\z");
        }

        /// <summary>
        /// Expects start inside a JSON string; a backslash makes the next character ordinary and
        /// the first unescaped quote's index is returned, or -1.
        /// </summary>
        private static int FindStringEnd(string text, int start)
        {
            bool escaped = false;
            for (int i = start; i < text.Length; i++)
                if (escaped) escaped = false; else if (text[i] == '\\') escaped = true; else if (text[i] == '"') return i;
            return -1;
        }

        /// <summary>
        /// Splice text for a scalar: a string's raw value, or compact JSON for numbers, booleans
        /// and null (1.5, false, null); expression only fills the error message.
        /// </summary>
        private static string Scalar(JToken value, string expression)
        {
            if (value.Type == JTokenType.String) return value.Value<string>();
            if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float ||
                value.Type == JTokenType.Boolean || value.Type == JTokenType.Null)
                return value.ToString(Formatting.None);
            throw new FormatException("Response reference '" + expression
                + "' selects an object or array; a scalar is required here.");
        }

        /// <summary>
        /// A header is returned as a string JValue. For the body only the selected tokens are
        /// copied into a BoundedJsonText and parsed back into a JToken, so the body is not held as
        /// a token tree.
        /// </summary>
        private static JToken Select(ODataCapturedResponse capture, string part, string path,
            string expression, CancellationToken token)
        {
            if (part == "headers")
            {
                string header = ParseHeader(path, expression);
                string raw;
                if (!capture.Headers.TryGetValue(header, out raw))
                    throw new FormatException("Response header '" + header + "' is missing in '" + expression + "'.");
                return new JValue(raw);
            }
            List<(string Key, int Index)> steps = ParsePath(path, expression);
            try
            {
                using (var reader = new CancellableJsonReader(capture.OpenBody(), token))
                using (var text = new BoundedJsonText())
                using (var writer = new JsonTextWriter(text))
                {
                    // False means a step met the wrong container type or found no match.
                    if (!reader.Read() || !WriteSelection(reader, writer, steps, 0))
                        throw new FormatException("Response data selected by '" + expression
                            + "' is missing or has the wrong type.");
                    if (reader.Read()) throw new JsonReaderException("Extra content after JSON value.");
                    using (JsonTextReader selected = new JsonTextReader(new StringReader(text.ToString()))
                        { DateParseHandling = DateParseHandling.None })
                        return JToken.ReadFrom(selected);
                }
            }
            catch (JsonException invalid)
            {
                // Malformed or truncated JSON and a second top-level value all surface as
                // FormatException with the parser error inside.
                throw new FormatException("Response body for '" + expression + "' is not valid JSON.", invalid);
            }
        }
        #endregion

        #region Preview and Completion Metadata

        /// <summary>
        /// Parses cached JSON text with no HTTP I/O, credentials, or script callbacks. At most 128 visited
        /// object keys are reported across arbitrarily many indexed elements, as are observed array indices
        /// 0-7 plus a terminal [*] guidance item. Malformed bodies and partially inspected containers
        /// contribute only proven observations.
        /// </summary>
        internal static ODataResponseCompletion[] DescribePath(ODataCapturedResponse capture,
            string path, CancellationToken token)
        {
            // Keys map to their kind label; indices holds the kind per array position 0 to 7;
            // array notes that the target was an array.
            var keys = new Dictionary<string, string>(StringComparer.Ordinal);
            var indices = new List<string>(8); bool array = false;
            try
            {
                // path arrives without its leading '.', e.g. $.value[0]; a syntax error lands in
                // the FormatException catch with nothing collected.
                List<(string Key, int Index)> steps = ParsePath("." + path, path);
                var reader = new CancellableJsonReader(capture.OpenBody(), token);
                // Declared before assignment so the lambda can call itself for each deeper step.
                Action<int> visit = null;
                visit = depth =>
                {
                    token.ThrowIfCancellationRequested();
                    if (depth == steps.Count)
                    {
                        if (reader.TokenType == JsonToken.StartArray) // include only the terminal [*] match
                        {
                            // Elements 0 to 7 give [0] to [7]; a position whose kind differs
                            // between visited arrays becomes Mixed types, e.g. tags [1] and ["a"]
                            // reached through $.items[*].tags.
                            array = true; int i = 0;
                            while (i < 8 && reader.Read() && reader.TokenType != JsonToken.EndArray)
                                if (reader.TokenType != JsonToken.Comment)
                                {
                                    string member = CompletionType(reader.TokenType);
                                    if (i == indices.Count) indices.Add(member);
                                    else if (indices[i] != member) indices[i] = "Mixed types";
                                    i++; reader.Skip();
                                }
                        }
                        else if (reader.TokenType == JsonToken.StartObject)
                            while (keys.Count < 128 && reader.Read() && reader.TokenType == JsonToken.PropertyName)
                            {
                                token.ThrowIfCancellationRequested();
                                string property = reader.Value as string;
                                if (!reader.Read()) return; // an incomplete trailing member is not completion
                                // Keys over 256 characters or with control characters or braces
                                // are left out, since a brace cannot appear inside a {{ }}
                                // placeholder; distinct keys stop at 128 across every visited
                                // object.
                                if (property != null && property.Length <= 256 && !property.Any(c =>
                                        char.IsControl(c) || c == '{' || c == '}'))
                                {
                                    string type = CompletionType(reader.TokenType), prior;
                                    if (!keys.TryGetValue(property, out prior)) keys.Add(property, type);
                                    else if (prior != type) keys[property] = "Mixed types";
                                }
                                reader.Skip();
                            }
                        return;
                    }
                    // [*] is stored as (null, -1); a name step needs an object and an index or [*]
                    // an array, and a mismatch ends this branch quietly.
                    var (name, index) = steps[depth]; bool wildcard = name == null && index < 0;
                    if (reader.TokenType != (name != null ? JsonToken.StartObject : JsonToken.StartArray)) return;
                    int ordinal = 0;
                    while (reader.Read() && reader.TokenType != (name != null ? JsonToken.EndObject : JsonToken.EndArray))
                    {
                        token.ThrowIfCancellationRequested();
                        if (reader.TokenType != JsonToken.Comment)
                        {
                            // Names are compared unencoded here; a key or index step acts on its
                            // first match only.
                            bool chosen = wildcard || (name != null
                                ? object.Equals(reader.Value, name) : ordinal == index);
                            if (name != null && !reader.Read()) return;
                            if (chosen)
                            {
                                // Depth recorded first lets the loop below read through whatever
                                // part of the chosen element visit left, before Skip moves on.
                                int chosenDepth = reader.Depth;
                                visit(depth + 1);
                                // A [*] step goes on to the next element unless element 7 was just
                                // visited or 128 keys are known; a key or index step stops after
                                // its match.
                                if (wildcard && ordinal != 7 && keys.Count < 128)
                                    while (reader.Depth > chosenDepth && reader.Read())
                                        token.ThrowIfCancellationRequested();
                                else return;
                            }
                            reader.Skip();
                            ordinal++;
                        }
                    }
                };
                // Disposes the reader when the walk ends or throws.
                using (reader)
                    if (reader.Read()) visit(0);
            }
            catch (JsonException) { } // prefix already traversed is still useful
            catch (FormatException) { } // prefix already traversed is still useful
            catch (IOException) { }
            // Keys sorted ordinally, then [n] items, then [*] if the target was an array.
            // Whole-identifier keys complete as .key; others as ['key'] with backslash and single
            // quote escaped so TryQuotedKey reads them back, e.g. odata.context gives
            // ['odata.context'].
            return keys.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p =>
                {
                    Match immediate = Identifier.Match(p.Key);
                    return new ODataResponseCompletion(
                        immediate.Success && immediate.Length == p.Key.Length
                            ? "." + p.Key : "['" + p.Key.Replace("\\", "\\\\").Replace("'", "\\'") + "']",
                        p.Value);
                })
                .Concat(indices.Select((type, index) => new ODataResponseCompletion(
                    "[" + index.ToString(CultureInfo.InvariantCulture) + "]", type)))
                .Concat(array ? new[] { new ODataResponseCompletion("[*]", "All array items") }
                    : Array.Empty<ODataResponseCompletion>())
                .ToArray();
        }

        /// <summary>
        /// Kind label shown beside a completion; Date is labelled String and any unlisted token
        /// Value.
        /// </summary>
        private static string CompletionType(JsonToken token)
        {
            switch (token)
            {
                case JsonToken.StartObject: return "Object";
                case JsonToken.StartArray: return "Array";
                case JsonToken.Integer:
                case JsonToken.Float: return "Number";
                case JsonToken.Boolean: return "Boolean";
                case JsonToken.Null: return "Null";
                case JsonToken.String:
                case JsonToken.Date: return "String";
                default: return "Value";
            }
        }

        /// <summary>
        /// Parses a standards-neutral response reference and streams only the selected JSON value through a
        /// 20-line/2,048-character presentation cap, including cases where the selector or capture is unavailable.
        /// </summary>
        internal static string Preview(ODataCapturedResponse capture, string expression,
            CancellationToken token, bool literal = false, Action unavailable = null)
        {
            // The groups of m are read only after ValidateSelector has thrown for an expression
            // that does not match.
            Match m = Prefix.Match(expression);
            ValidateSelector(expression); // syntax diagnostics are available before capture use
            if (m.Groups[2].Value == "headers")
            {
                string header = ParseHeader(m.Groups[3].Value, expression);
                // Credential headers are not shown; unavailable lets the caller record that no
                // preview was possible.
                if (ODataCapturedResponse.IsCredentialHeader(header))
                {
                    if (unavailable != null) unavailable();
                    return "Sensitive response header is redacted and cannot be inspected.";
                }
                string raw;
                if (!capture.Headers.TryGetValue(header, out raw))
                    throw new FormatException("The capture is available, but response header '"
                        + header + "' is missing.");
                // Header values are plain text and go to ODataInspector.Bound without JSON
                // formatting.
                return ODataInspector.Bound(raw);
            }
            List<(string Key, int Index)> steps = ParsePath(m.Groups[3].Value, expression);
            // Declared outside the try so the truncation handler can read the text written so far;
            // the finally disposes it afterwards.
            var preview = new PreviewText();
            try
            {
                using (var disk = new PreviewReader(capture.OpenBody(), token))
                using (var reader = new CancellableJsonReader(disk, token))
                using (var json = new JsonTextWriter(preview) { Formatting = Formatting.Indented })
                {
                    // Preview mode lets WriteSelection stop at a single non-projected match
                    // instead of reading the rest of the body.
                    if (!reader.Read() || !WriteSelection(reader, json, steps, 0, true))
                        throw new FormatException("The capture is available, but the selector is missing or has the wrong type.");
                    json.Flush();
                    string path = preview.ToString();
                    // With literal, a selected string is shown as its unquoted, unescaped value;
                    // other kinds stay indented JSON.
                    if (literal)
                    {
                        using (JsonTextReader value = new JsonTextReader(new StringReader(path)) { DateParseHandling = DateParseHandling.None })
                        {
                            JToken raw = JToken.ReadFrom(value);
                            if (raw.Type == JTokenType.String) return ODataInspector.Bound(raw.Value<string>());
                        }
                    }
                    return ODataInspector.Bound(path);
                }
            }
            catch (PreviewTruncatedException) { return ODataInspector.Bound(preview.ToString(), "... (truncated; remaining data not inspected)"); }
            catch (PreviewReadLimitException)
            {
                // An exhausted input budget gives a message but no partial text, and unavailable
                // is reported as for a redacted header.
                if (unavailable != null) unavailable();
                return "Preview unavailable within the 64 Ki character inspection limit. "
                    + "Select a smaller or earlier response value; the capture is available.";
            }
            catch (JsonException)
            {
                throw new FormatException("The capture is available, but its body is not valid JSON at the inspected selector.");
            }
            finally { preview.Dispose(); }
        }

        /// <summary>
        /// Validates selector syntax without I/O and returns the referenced request name.
        /// </summary>
        internal static string ValidateSelector(string expression)
        {
            Match m = Prefix.Match(expression);
            if (!m.Success) throw new FormatException("Use name.response.body.$ or name.response.headers.Header-Name.");
            // Either parser throws FormatException on bad syntax; the parsed result itself is
            // discarded.
            if (m.Groups[2].Value == "body") ParsePath(m.Groups[3].Value, expression);
            else ParseHeader(m.Groups[3].Value, expression);
            return m.Groups[1].Value;
        }
        #endregion

        #region Path and Header Parsing

        /// <summary>
        /// Accepts .Name with only HTTP token characters, or ['Name'] or ["Name"] covering the
        /// whole tail; .ETag gives ETag and ['If-Match'] gives If-Match. Anything else throws.
        /// </summary>
        private static string ParseHeader(string path, string expression)
        {
            if (path.StartsWith(".", StringComparison.Ordinal) && Regex.IsMatch(
                path.Substring(1), "^[A-Za-z0-9!#$%&'*+\\.\\-^_`|~]+$")) return path.Substring(1);
            string key; int end;
            if (TryQuotedKey(path, 0, out key, out end) && end == path.Length) return key;
            throw new FormatException("Unsupported header selector in '" + expression
                + "'. Use .headers.Header-Name or .headers['Header-Name'].");
        }

        /// <summary>
        /// Reads a bracketed, quoted key at start; after a backslash only the opening quote or a
        /// backslash may follow. On success key is the unescaped text and end the index after ']',
        /// e.g. ["a\"b"] gives a"b with end 8.
        /// </summary>
        private static bool TryQuotedKey(string path, int start, out string key, out int end)
        {
            key = ""; end = start;
            // At least '[', a quote and one more character must remain, else this is not a quoted
            // key.
            if (start + 2 >= path.Length || path[start] != '[' ||
                (path[start + 1] != '\'' && path[start + 1] != '"')) return false;
            char quote = path[start + 1];
            var builder = new StringBuilder();
            for (int i = start + 2; i < path.Length; i++)
            {
                if (path[i] == quote)
                {
                    // A matching quote must be followed directly by ']'; otherwise the key is
                    // rejected.
                    if (i + 1 >= path.Length || path[i + 1] != ']') return false;
                    key = builder.ToString(); end = i + 2; return true;
                }
                if (path[i] == '\\' && (++i >= path.Length || (path[i] != quote && path[i] != '\\'))) return false;
                builder.Append(path[i]);
            }
            return false;
        }

        private static List<(string Key, int Index)> ParsePath(string path, string expression)
        {
            if (!path.StartsWith(".$", StringComparison.Ordinal))
                throw new FormatException("Unsupported body selector in '" + expression
                    + "'. Use .body.$ followed by properties or array indexes.");
            List<(string Key, int Index)> steps = new List<(string, int)>();
            bool wildcard = false;
            for (int i = 2; i < path.Length; )
            {
                // Checked before each step, so at most 128 steps are accepted.
                if (steps.Count == 128) throw new FormatException("The response path is too deeply nested.");
                string key = null; int index = -1;
                if (path[i] == '.')
                {
                    Match id = Identifier.Match(path, i + 1);
                    if (!id.Success) throw new FormatException("Unsupported body selector in '" + expression
                        + "' at '" + path.Substring(i) + "'.");
                    key = id.Value; i = id.Index + id.Length;
                }
                else if (path[i] == '[')
                {
                    if (string.CompareOrdinal(path, i, "[*]", 0, 3) == 0)
                    {
                        // A second [*] anywhere in the path is refused.
                        if (wildcard) throw new FormatException("Response reference '"
                            + expression + "' supports only one array projection.");
                        wildcard = true; steps.Add((null, -1)); i += 3; continue;
                    }
                    string quoted; int after;
                    if (TryQuotedKey(path, i, out quoted, out after)) { key = quoted; i = after; }
                    else
                    {
                        // Not a quoted key, so the text up to the next ']' must be ASCII digits
                        // that fit an int; [-1], [ 1], [] and values above int.MaxValue all throw.
                        int close = path.IndexOf(']', i + 1);
                        string value = close < 0 ? "" : path.Substring(i + 1, close - i - 1);
                        if (!Regex.IsMatch(value, "^[0-9]+$") || !int.TryParse(value, NumberStyles.None,
                            CultureInfo.InvariantCulture, out index))
                            throw new FormatException("Unsupported array index in '" + expression + "'.");
                        i = close + 1;
                    }
                }
                else throw new FormatException("Unsupported body selector in '" + expression
                    + "' at '" + path.Substring(i) + "'.");
                steps.Add((key, index));
            }
            return steps;
        }

        /// <summary>
        /// Walks the reader along steps from its current token and writes what they select to
        /// writer. Returns false when a step meets the wrong container type or finds no match;
        /// broken nesting throws JsonReaderException. Except in the preview shortcut the reader
        /// ends on the last token of the value it started on.
        /// </summary>
        private static bool WriteSelection(JsonTextReader reader, JsonWriter writer,
            List<(string Key, int Index)> steps, int depth, bool preview = false,
            bool guardEncoded = false)
        {
            // WriteToken copies the current token with all its children and leaves the reader on
            // its last token.
            if (depth == steps.Count) { writer.WriteToken(reader); return true; }
            var step = steps[depth];
            bool isProperty = step.Key != null;
            if (reader.TokenType != (isProperty ? JsonToken.StartObject : JsonToken.StartArray)) return false;
            JsonToken end = isProperty ? JsonToken.EndObject : JsonToken.EndArray;
            // A projection writes one output array of every element's selection and counts as
            // found even for an empty array; $.value[*].Id on {"value":[{"Id":1},{"Id":2}]} writes
            // [1,2].
            bool projected = !isProperty && step.Index == -1; bool written = projected;
            if (projected) writer.WriteStartArray();
            int ordinal = 0;
            while (reader.Read() && reader.TokenType != end)
            {
                if (reader.TokenType != JsonToken.Comment)
                {
                    // written blocks later matches for a key or index, so with duplicate keys the
                    // first one is used; in guard mode names arrive as "s:name".
                    bool chosen = projected || (!written && (isProperty
                        ? object.Equals(reader.Value, guardEncoded ? "s:" + step.Key : step.Key)
                        : ordinal == step.Index));
                    // Moves from the property name to its value, which is then matched or skipped.
                    if (isProperty && !reader.Read()) throw new JsonReaderException("Missing property value.");
                    if (chosen)
                    {
                        // One projected element failing a later step fails the whole selection,
                        // e.g. $.value[*].Id when one element lacks Id.
                        if (!WriteSelection(reader, writer, steps, depth + 1, preview, guardEncoded)) return false;
                        written = true;
                        // Unbounded array projection still requires every sibling to be tokenized. Concatenating
                        // every inspected item would scale with array length and negate the preview budget.
                        if (preview && !projected
                            && !steps.Take(depth).Any(earlier => earlier.Key == null && earlier.Index < 0)) return true;
                    }
                    else reader.Skip();
                    ordinal++;
                }
            }
            // Input ended before the container closed.
            if (reader.TokenType != end) throw new JsonReaderException("Unterminated container.");
            if (projected) writer.WriteEndArray();
            return written;
        }
        #endregion

        #region Support Types

        // Caps preview text at 2,048 characters and 20 lines.
        private sealed class PreviewText : StringWriter
        {
            /// <summary>
            /// previousCarriageReturn makes CRLF one break; lines counts the line being written,
            /// starting at 1.
            /// </summary>
            private bool previousCarriageReturn;
            private int lines = 1;
            public override void Write(char value)
            {
                // Tested before each character, so the text stops at exactly the limit and the
                // next character throws.
                if (GetStringBuilder().Length == ODataInspector.PreviewLimit) throw new PreviewTruncatedException();
                if ((value == '\r' || (value == '\n' && !previousCarriageReturn)) && ++lines > ODataInspector.PreviewLineLimit)
                    throw new PreviewTruncatedException();
                base.Write(value);
                previousCarriageReturn = value == '\r';
            }
            /// <summary>
            /// Buffer and string writes go through the single-character Write so each character is
            /// counted against both limits.
            /// </summary>
            public override void Write(char[] buffer, int index, int count)
            { for (int i = 0; i < count; i++) Write(buffer[index + i]); }
            public override void Write(string value) { if (value != null) foreach (char character in value) Write(character); }
        }

        // Limits the body characters read for a preview to 64 Ki.
        private sealed class PreviewReader : TextReader
        {
            private TextReader inner;
            private CancellationToken token;
            /// <summary>
            /// Characters still allowed to be read from the body.
            /// </summary>
            private int remaining;
            public PreviewReader(TextReader inner, CancellationToken token) { this.inner = inner; this.token = token; remaining = 65536; }
            public override int Read(char[] buffer, int index, int count)
            { token.ThrowIfCancellationRequested();
                // Once the budget is spent a read throws instead of reporting end of input, so a
                // cut-off body is not parsed as complete; each read is clamped to what remains.
                if (remaining == 0) throw new PreviewReadLimitException(); int read = inner.Read(buffer, index, Math.Min(count, remaining));
                remaining -= read; return read; }
            public override int Read() { token.ThrowIfCancellationRequested();
                if (remaining == 0) throw new PreviewReadLimitException(); int value = inner.Read();
                if (value >= 0) remaining--; return value; }
            protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        }
        // Streams the body, prefixing strings with s: and turning numbers into n:-prefixed strings.
        private sealed class GuardNumberTextReader : TextReader
        {
            private TextReader inner;
            private CancellationToken token;
            /// <summary>
            /// Synthetic characters to emit before reading more input, such as the "s: that
            /// replaces an opening quote.
            /// </summary>
            private string pending;
            private int pendingIndex;
            /// <summary>
            /// One character read ahead while scanning a number; -2 means nothing is held, since -1
            /// already means end of input.
            /// </summary>
            private int next;
            /// <summary>
            /// Whether the input is inside a JSON string.
            /// </summary>
            private bool inString;
            /// <summary>
            /// Whether the previous character inside a string was an escaping backslash.
            /// </summary>
            private bool escape;
            public GuardNumberTextReader(TextReader inner, CancellationToken token)
            { this.inner = inner; this.token = token; pending = ""; next = -2; }
            private int Next()
            { if (next != -2) { int value = next; next = -2; return value; } return inner.Read(); }
            public override int Read(char[] buffer, int index, int count)
            {
                int copied = 0;
                while (copied < count)
                {
                    token.ThrowIfCancellationRequested();
                    if (pendingIndex < pending.Length) { buffer[index + copied++] = pending[pendingIndex++]; continue; }
                    int value = Next();
                    if (value < 0) break;
                    char c = (char)value;
                    // String contents pass through unchanged; only the closing quote and escapes
                    // are tracked.
                    if (inString)
                    {
                        if (escape) escape = false;
                        else if (c == '\\') escape = true;
                        else if (c == '"') inString = false;
                        buffer[index + copied++] = c; continue;
                    }
                    // The opening quote becomes the three characters "s:, so "abc" and every
                    // property name come out as "s:abc".
                    if (c == '"') { inString = true; pending = "\"s:"; pendingIndex = 0; continue; }
                    // Outside strings anything that cannot start a number passes through,
                    // including whitespace, structural characters and true, false, null.
                    if (c != '-' && (c < '0' || c > '9')) { buffer[index + copied++] = c; continue; }
                    // Number characters are collected until one that cannot belong to it, which
                    // waits in next; -2.5E+3, becomes "n:-2.5E+3" followed by the comma.
                    var n = new StringBuilder(); n.Append(c);
                    while ((value = Next()) >= 0)
                    {
                        token.ThrowIfCancellationRequested();
                        c = (char)value;
                        if ((c < '0' || c > '9') && c != '.' && c != '-' && c != '+' && c != 'e' && c != 'E')
                        { next = value; break; }
                        // A single number over 64 Ki characters is refused.
                        if (n.Length >= 64 * 1024) throw new FormatException("Response number is too large.");
                        n.Append(c);
                    }
                    string raw = n.ToString();
                    // The emitted text is the characters as read, after NormalizeNumber has been
                    // given them.
                    ODataGuardComparison.NormalizeNumber(raw);
                    pending = "\"n:" + raw + "\"";
                    pendingIndex = 0;
                }
                // Fewer than count characters come back only once input ends and pending text is
                // drained.
                return copied;
            }
            protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        }

        // JSON reader that checks cancellation before each token.
        private sealed class CancellableJsonReader : JsonTextReader
        {
            private readonly CancellationToken token;
            /// <summary>
            /// Date parsing is off so date-like strings stay strings in selections, guard values
            /// and completions.
            /// </summary>
            public CancellableJsonReader(TextReader text, CancellationToken token) : base(text)
            { this.token = token; DateParseHandling = DateParseHandling.None; }
            public override bool Read() { token.ThrowIfCancellationRequested(); return base.Read(); }
        }

        // JValue expansion copies the selected token, so enforce the same limit while writing it.
        private sealed class BoundedJsonText : StringWriter
        {
            /// <summary>
            /// Throws before any write that would take the text past ExpansionLimit, so oversized
            /// data fails while being copied.
            /// </summary>
            private void Check(int length)
            { if (GetStringBuilder().Length + length > ExpansionLimit)
                    throw new FormatException("The selected response data exceeds 4 MiB of JSON text. Select a smaller value."); }
            public override void Write(char value) { Check(1); base.Write(value); }
            public override void Write(char[] buffer, int index, int count) { Check(count); base.Write(buffer, index, count); }
            public override void Write(string value) { Check(value == null ? 0 : value.Length); base.Write(value); }
        }
        #endregion
    }
}
