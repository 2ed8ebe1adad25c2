/*
 * Builds hover previews for a braces expression. `InspectAsync` runs `Inspect` on a thread-pool
 * task. `Inspect` resolves the name in a fixed order: built-in dynamic variables first, then
 * document or environment variables through `EffectiveVariables`, then named-request response
 * references. Response references are resolved by the local `ReferenceValue`, which fetches a
 * capture through the `captures` callback and reports it through `used`. Format, I/O and access
 * errors become non-value previews, and `Bound` caps every preview at 2048 characters and 20
 * lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;

namespace BraneNia.OData;

/// <summary>Shows the current local value of a document or environment variable.</summary>
internal static class ODataInspector {

    /// <summary>Maximum length returned from an evaluated value.</summary>
    internal const int PreviewLimit = 2048;
    /// <summary>Maximum lines returned from an evaluated value.</summary>
    internal const int PreviewLineLimit = 20;
    /// <summary>Text appended when a value exceeds the preview limit.</summary>
    internal const string TruncationNotice = "... (truncated)";
    /// <summary>Text appended when a captured body exceeds the scan limit.</summary>
    internal const string ResponseTruncationNotice = "... (truncated; remaining data not inspected)";

    /// <summary>Reports the current value of a variable or of a captured request response.</summary>
    /// <param name="document">Live document.</param>
    /// <param name="expression">Unqualified variable or request name without braces.</param>
    /// <param name="environment">Selected environment profile; only used to clarify the source.</param>
    /// <param name="captures">Immutable captured-response provider.</param>
    /// <param name="used">Capture-use callback.</param>
    /// <param name="token">Hover cancellation token.</param>
    public static Task<ODataInspection> InspectAsync(ODataDocument document, string expression, string environment, Func<string, ODataCapturedResponse?> captures, Action<ODataCapturedResponse> used, CancellationToken token) => Task.Run(() => Inspect(document, expression, environment, captures, used, token), token);

    private static ODataInspection Inspect(ODataDocument document, string expression, string environment, Func<string, ODataCapturedResponse?> captures, Action<ODataCapturedResponse> used, CancellationToken token) {
        // Checked before any lookup so a hover that is already cancelled does no work.
        token.ThrowIfCancellationRequested();
        // Built-ins are tested first, so a built-in name shadows a document or environment
        // variable of the same name; only its description is shown and its Value function is never
        // invoked.
        if (ODataBuiltInVariables.All.TryGetValue(expression, out (Func<string> Value, string Description) dynamicVariable)) {
            return new(
                Source: $"Dynamic variable {expression}",
                Preview: $"{dynamicVariable.Description} Hover does not evaluate it.") { IsValue = false };
        }

        // Starts true and is cleared by a failed expansion or by the callback that
        // `ReferenceValue` passes to `Preview`; the local function captures this variable, so
        // those writes reach the later return statements.
        bool isValue = true;
        bool declared = document.Variables.TryGetValue(expression, out string? value);
        bool profile = document.EnvironmentVariables.ContainsKey(expression);
        // A declaration takes precedence in the label. For example, x declared in the document and
        // also present in environment dev gives "Document variable x (overrides environment
        // variable in dev)". A name found in neither is labelled as a named request response.
        string name = declared
            ? $"Document variable {expression}" + (profile ? $" (overrides environment variable in {environment})" : string.Empty)
            : profile
                ? $"Environment variable {expression} ({environment})"
                : $"Named request response {expression}";

        try {
            if (declared || profile) {
                // Read from `EffectiveVariables` rather than from the lookup above, so a name that
                // exists only in the environment also gets its value.
                value = document.EffectiveVariables[expression];
                // A value without any braces reference needs no expansion and is shown as it
                // stands.
                if (!ODataDocument.Variable.IsMatch(value)) {
                    return new(Source: name, Preview: Bound(value!));
                }

                // When dynamic dependencies exist, the preview shows one expansion and the
                // description explains that real values are produced per occurrence at send time.
                IReadOnlyCollection<string> dependencies = document.GetDynamicDependencies(expression, token);
                if (dependencies.Count != 0) {
                    string expansion;
                    try {
                        expansion = document.ExpandForInspection("{{" + expression + "}}");
                    } catch (FormatException ex) {
                        // The expansion error is caught here so the dependency description is
                        // still returned, with the raw declaration in place of a value.
                        expansion = $"Expansion unavailable: {ex.Message} Declaration: {value}";
                        isValue = false;
                    }
                    return new(Source: name, Preview: Bound(expansion)) {
                        IsValue = isValue,
                        Description = Bound($"Depends on {string.Join(", ", dependencies)}; evaluated for each occurrence when sending, not on hover.")
                    };
                }

                string expanded = document.ExpandForInspection("{{" + expression + "}}");
                // Any braces expression still present after expansion is resolved as a response
                // reference, with the inner text trimmed.
                expanded = ODataDocument.Variable.Replace(expanded, match => ReferenceValue(match.Groups[1].Value.Trim()));
                return new(Source: name, Preview: Bound(expanded)) { IsValue = isValue };
            }

            // Names that are not variables are only tried as response references when they contain
            // ".response"; all others are reported as unknown.
            if (!expression.Contains(".response")) {
                return new(Source: $"Unknown variable {expression}", Preview: "Define a document variable or provide it in the selected environment profile.") { IsValue = false };
            }

            // The Preview argument is evaluated before the initializer runs, so isValue already
            // reflects any change made by `ReferenceValue`'s callback.
            return new(Source: name, Preview: ReferenceValue(expression)) { IsValue = isValue };
        } catch (FormatException ex) {
            return new(Source: name, Preview: Bound(ex.Message)) { IsValue = false };
        } catch (IOException) {
            return new(Source: name, Preview: "The captured response body could not be read. Send the named request again.") { IsValue = false };
        } catch (UnauthorizedAccessException) {
            return new(Source: name, Preview: "The captured response body could not be read. Send the named request again.") { IsValue = false };
        }

        string ReferenceValue(string reference) {
            token.ThrowIfCancellationRequested();
            string requestName = ODataResponseReferences.ValidateSelector(reference);
            // A request name matching zero requests or several requests is rejected alike.
            if (document.Requests.Count(request => request.RequestName == requestName) != 1) {
                throw new FormatException($"Define one uniquely named request '{requestName}' and send it first.");
            }

            ODataCapturedResponse capture = captures(requestName) ?? throw new FormatException($"No valid captured response for '{requestName}'. Send that named request and obtain a completed 2xx response in the selected environment. Reruns, relevant edits, environment changes, and eviction can clear captures.");
            // Called before `Preview`, so the capture is reported as used even if `Preview` then
            // throws.
            used(capture);
            // The fourth argument tells `Preview` whether the reference came from a variable; the
            // lambda lets it clear isValue.
            return ODataResponseReferences.Preview(capture, reference, token, declared || profile, () => isValue = false);
        }
    }

    /// <summary>Truncates and normalizes a value for tooltip display.</summary>
    /// <param name="value">Value to display.</param>
    internal static string Bound(string value, string? truncationNotice = null) {
        // Line breaks are only scanned within the first `PreviewLimit` characters.
        int length = Math.Min(value.Length, PreviewLimit);
        int lines = 1;
        for (int i = 0; i < length; i++) {
            char c = value[i];
            // A CR counts as a break, and an LF counts only when no CR precedes it, so CRLF counts
            // once. With 25 lines separated by LF, the 20th LF raises lines to 21, and length
            // becomes that LF's index, keeping exactly 20 lines.
            if ((c == '\r' || (c == '\n' && (i == 0 || value[i - 1] != '\r'))) && ++lines > PreviewLineLimit) {
                length = i;
                break;
            }
        }

        // A caller-supplied notice forces the truncated form even when nothing was cut.
        bool truncated = length < value.Length || truncationNotice is not null;
        // Drops a trailing high surrogate so the cut does not split a surrogate pair.
        if (truncated && length > 0 && char.IsHighSurrogate(value[length - 1])) {
            length--;
        }
        // Drops a lone trailing CR so it is not left before the appended newline.
        if (truncated && length > 0 && value[length - 1] == '\r') length--;

        StringBuilder builder = new(length);
        for (int i = 0; i < length; i++) {
            char c = value[i];
            // Control characters other than CR, LF and tab are shown as '?'.
            builder.Append(char.IsControl(c) && c is not '\r' and not '\n' and not '\t' ? '?' : c);
        }

        if (truncated) {
            builder.Append(Environment.NewLine).Append(truncationNotice ?? TruncationNotice);
        }

        return builder.ToString();
    }
}
