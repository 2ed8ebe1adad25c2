/*
 * Parses and evaluates response assertions. Parse checks an expression through the shared
 * guard-comparison parser and limits its left side to "status" or a "body.$" selector. An
 * ODataPreparedAssertion holds the selector, the operator, the expected JSON and any error found
 * while preparing it. Evaluate walks the prepared assertions in order and gets each actual value
 * from the status code or the captured response. It compares the two values and records one
 * ODataAssertionResult per assertion. Two budgets shared across the loop keep the total preview
 * text bounded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BraneNia.OData
{
    /// <summary>Assertion prepared for comparison against a captured response.</summary>
    internal sealed class ODataPreparedAssertion
    {
        /// <summary>
        /// Expected is deep-cloned, so the assertion holds its own copy of the token.
        /// </summary>
        internal ODataPreparedAssertion(int line, string selector, string op, JToken expected, string error, ODataAssertionErrorKind errorKind, ODataExpectedErrorKind expectedErrorKind)
        {
            Line = line;
            Selector = selector;
            Operator = op;
            Expected = expected?.DeepClone();
            Error = error;
            ErrorKind = errorKind;
            ExpectedErrorKind = expectedErrorKind;
        }

        public int Line { get; }

        public string Selector { get; }

        public string Operator { get; }

        public string Error { get; }

        public ODataAssertionErrorKind ErrorKind { get; }

        private JToken Expected { get; }

        public ODataExpectedErrorKind ExpectedErrorKind { get; }

        /// <summary>
        /// Reuses the guard evaluator by building the fixed comparison "actual op expected". The
        /// resolver maps the operand "actual" to the given token and any other operand to Expected.
        /// </summary>
        internal bool Compare(JToken actual)
            => ODataGuardComparison.Evaluate(new ODataGuardComparison.Comparison("actual", Operator, "expected"),
                operand => operand == "actual" ? actual : Expected);

        internal string ExpectedPreview() => ODataAssertionComparison.Preview(Expected);
    }

    /// <summary>Outcome of one assertion.</summary>
    internal sealed class ODataAssertionResult
    {
        public ODataAssertionResult(int line, bool passed, string error, string expectedPreview, string actualPreview,
            ODataAssertionErrorKind errorKind, ODataExpectedErrorKind expectedErrorKind, string selector, string @operator)
        {
            Line = line;
            Passed = passed;
            Selector = selector;
            Operator = @operator;
            Error = error;
            ExpectedPreview = expectedPreview;
            ActualPreview = actualPreview;
            ErrorKind = errorKind;
            ExpectedErrorKind = expectedErrorKind;
        }

        public int Line { get; }

        public bool Passed { get; }

        public string Selector { get; }

        public string Operator { get; }

        public string Error { get; }

        public string ExpectedPreview { get; }

        public string ActualPreview { get; }

        public ODataAssertionErrorKind ErrorKind { get; }

        public ODataExpectedErrorKind ExpectedErrorKind { get; }
    }

    /// <summary>Parses assertions and evaluates them against a captured response.</summary>
    internal static class ODataAssertionComparison
    {
        /// <summary>
        /// The message is fixed and never echoes the expression.
        /// </summary>
        internal static FormatException Invalid() => new("Invalid @assert comparison; expected status or body.$ selector, == or !=, and a JSON scalar or reference.");

        /// <summary>
        /// Any FormatException from the guard parser becomes the generic Invalid() error, so its
        /// detail is dropped.
        /// </summary>
        internal static ODataGuardComparison.Comparison Parse(string expression)
        {
            // Failure text never includes the expression.
            try { return ODataGuardComparison.Parse(expression, ValidateLeft, true); }
            catch (FormatException) { throw Invalid(); }
        }

        private static void ValidateLeft(string left)
        {
            if (left == "status") { return; }
            // A body selector must start with "body.$" and be at most 65,536 characters long. It
            // is then prefixed with "current.response." so that it is checked against the full
            // response-reference grammar.
            if (!left.StartsWith("body.$", StringComparison.Ordinal) || left.Length > 65_536) { throw Invalid(); }
            ODataResponseReferences.ValidateSelector("current.response." + left);
        }

        /// <summary>
        /// Null assertions or a null response throws. Cancellation is checked before each
        /// assertion. Any exception not caught below ends the call and returns no results.
        /// </summary>
        internal static IReadOnlyList<ODataAssertionResult> Evaluate(IReadOnlyList<ODataPreparedAssertion> assertions, int statusCode, ODataCapturedResponse response, CancellationToken token)
        {
            if (assertions == null) { throw new ArgumentNullException(nameof(assertions)); }
            if (response == null) { throw new ArgumentNullException(nameof(response)); }
            var results = new List<ODataAssertionResult>();
            // Each preview is at most 160 characters, so an expected/actual pair costs at most
            // 320. Because the check requires 320 to remain, the budget never goes negative, and
            // at least 51 failures (16,384 / 320) get previews.
            var actualBudget = 16_384;
            // Selectors are bounded to 160 characters first, so at least 26,214 selectors are
            // shown before any is replaced by the placeholder.
            var previewBudget = 4_194_304;
            foreach (var assertion in assertions)
            {
                token.ThrowIfCancellationRequested();
                var selector = Bound(assertion.Selector);
                if (selector.Length > previewBudget) { selector = "[selector omitted]"; }
                else { previewBudget -= selector.Length; }
                // An assertion that failed during preparation is reported as failed without
                // reading the response.
                if (assertion.Error != null) { results.Add(new ODataAssertionResult(assertion.Line, false, assertion.Error, null, null, assertion.ErrorKind, assertion.ExpectedErrorKind, selector, assertion.Operator)); continue; }
                try
                {
                    // "status" is compared as an integer JValue. Any other selector is read from
                    // the captured response, which the resolver returns for every name.
                    var actual = assertion.Selector == "status" ? new JValue(statusCode)
                        : ODataResponseReferences.SelectScalar("current.response." + assertion.Selector, _ => response, _ => { }, token);
                    var passed = assertion.Compare(actual);
                    string expected = null, value = null;
                    // Passing assertions get no previews, so only failures use the budget.
                    if (!passed && actualBudget >= 320)
                    {
                        expected = assertion.ExpectedPreview();
                        value = Preview(actual);
                        // Keep many failures compact and never attempt an unbounded diff.
                        actualBudget -= expected.Length + value.Length;
                    }
                    results.Add(new ODataAssertionResult(assertion.Line, passed, null, expected, value, ODataAssertionErrorKind.None, ODataExpectedErrorKind.None, selector, assertion.Operator));
                }
                catch (ODataScalarSelectionException ex)
                {
                    // Each of the two known kinds has its own message. Every other kind gets the
                    // missing-or-wrong-type text.
                    var error = ex.Kind == ODataAssertionErrorKind.InvalidJson ? "Actual response body is not valid JSON."
                        : ex.Kind == ODataAssertionErrorKind.NonScalar ? "Actual response selection is not a scalar."
                        : "Actual response selector is missing or has the wrong type.";
                    results.Add(new ODataAssertionResult(assertion.Line, false, error, null, null, ex.Kind, ODataExpectedErrorKind.None, selector, assertion.Operator));
                }
                catch (FormatException) { results.Add(new ODataAssertionResult(assertion.Line, false, "Actual response value unavailable; check the body selector and JSON response.", null, null, ODataAssertionErrorKind.SelectorMissingOrWrongType, ODataExpectedErrorKind.None, selector, assertion.Operator)); }
                catch (OverflowException) { results.Add(new ODataAssertionResult(assertion.Line, false, "Actual response number is out of range.", null, null, ODataAssertionErrorKind.NumberOutOfRange, ODataExpectedErrorKind.None, selector, assertion.Operator)); }
                catch (IOException) { results.Add(new ODataAssertionResult(assertion.Line, false, "Actual response body is unavailable.", null, null, ODataAssertionErrorKind.BodyUnavailable, ODataExpectedErrorKind.None, selector, assertion.Operator)); }
                catch (UnauthorizedAccessException) { results.Add(new ODataAssertionResult(assertion.Line, false, "Actual response body is unavailable.", null, null, ODataAssertionErrorKind.BodyUnavailable, ODataExpectedErrorKind.None, selector, assertion.Operator)); }
            }
            // Every assertion adds exactly one result, so results line up with the input order.
            return results.AsReadOnly();
        }

        /// <summary>
        /// Raw tokens keep their own text. All other tokens are serialized as compact JSON before
        /// bounding.
        /// </summary>
        internal static string Preview(JToken value)
            => Bound(value.Type == JTokenType.Raw ? value.ToString() : value.ToString(Newtonsoft.Json.Formatting.None));

        internal static string Bound(string text)
        {
            // Text of 160 characters or fewer is returned unchanged. Example: a 200-character
            // string becomes its first 159 characters plus "…", 160 in total.
            if (text.Length <= 160) { return text; }
            var length = 159;
            // Steps back one character when the cut would split a surrogate pair, giving 158
            // characters plus "…".
            if (char.IsHighSurrogate(text[length - 1]) && char.IsLowSurrogate(text[length])) { length--; }
            return text.Substring(0, length) + "…";
        }
    }
}
