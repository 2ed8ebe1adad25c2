/*
 * The comparisons of `# @if` guards and `# @assert` lines: `left == right` or `left != right`.
 * The left side is a selector its caller validates; the right side is a JSON scalar or, where the
 * caller allows it, a {{reference}} resolved later. Numbers compare by value on their exact text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.OData
{
    internal static class ODataGuardComparison
    {
        private const int NumberLimit = 64 * 1024;
        private static readonly Regex Number = new Regex(@"\A(-?)(0|[1-9][0-9]*)(?:\.([0-9]+))?(?:[eE]([+-]?[0-9]+))?\z", RegexOptions.Compiled);

        internal sealed record Comparison(string Left, string Operator, string Right);

        /// <summary>Splits the expression at its first == or != outside quotes and checks both sides.</summary>
        internal static Comparison Parse(string expression, Action<string> validateLeft, bool allowReference)
        {
            var quote = '\0';
            for (var i = 0; i + 1 < expression.Length; i++)
            {
                var c = expression[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '\'' || c == '"') { quote = c; continue; }
                if ((c != '=' && c != '!') || expression[i + 1] != '=') continue;
                var left = expression.Substring(0, i).Trim();
                var right = expression.Substring(i + 2).Trim();
                if (left.Length == 0 || right.Length == 0) break;
                validateLeft(left);
                if (!(allowReference && ODataDocument.Variable.Match(right) is { Success: true } reference && reference.Length == right.Length))
                    Scalar(right);
                return new Comparison(left, c == '=' ? "==" : "!=", right);
            }
            throw new FormatException("Expected a comparison with == or !=.");
        }

        /// <summary>Reads a JSON scalar: a string, number, true, false or null.</summary>
        internal static JToken Scalar(string text)
        {
            JToken value;
            try
            {
                using (var reader = new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                {
                    value = JToken.ReadFrom(reader);
                    if (reader.Read()) throw new FormatException("Extra text after the value.");
                }
            }
            catch (JsonException) { throw new FormatException("Expected a JSON string, number, true, false or null."); }
            if (value.Type is JTokenType.Integer or JTokenType.Float)
            {
                NormalizeNumber(text.Trim()); // refuses a number that is too large
                return new JRaw(text.Trim());
            }
            if (value.Type is not (JTokenType.String or JTokenType.Boolean or JTokenType.Null))
                throw new FormatException("Expected a JSON string, number, true, false or null.");
            return value;
        }

        /// <summary>Evaluates the comparison on the values of its two operands.</summary>
        internal static bool Evaluate(Comparison comparison, Func<string, JToken> operand)
        {
            var equal = AreEqual(operand(comparison.Left), operand(comparison.Right));
            return comparison.Operator == "==" ? equal : !equal;
        }

        private static bool AreEqual(JToken left, JToken right)
        {
            var leftNumber = NumberText(left);
            var rightNumber = NumberText(right);
            if (leftNumber != null || rightNumber != null)
                return leftNumber != null && rightNumber != null && NormalizeNumber(leftNumber) == NormalizeNumber(rightNumber);
            return JToken.DeepEquals(left, right);
        }

        private static string? NumberText(JToken value) => value.Type switch
        {
            JTokenType.Raw => value.ToString(),
            JTokenType.Integer or JTokenType.Float => value.ToString(Formatting.None),
            _ => null,
        };

        /// <summary>
        /// Checks a JSON number and returns one spelling for each value (1, 1.0 and 10e-1 give the same);
        /// throws a FormatException for text that is no JSON number or is too long.
        /// </summary>
        internal static string NormalizeNumber(string raw)
        {
            if (raw.Length > NumberLimit) throw new FormatException("Response number is too large.");
            var match = Number.Match(raw);
            if (!match.Success) throw new FormatException("Invalid JSON number.");
            var digits = (match.Groups[2].Value + match.Groups[3].Value).TrimStart('0');
            var exponentText = match.Groups[4].Value;
            if (exponentText.TrimStart('+', '-').TrimStart('0').Length > 9) throw new FormatException("Response number is too large.");
            long exponent = exponentText.Length == 0 ? 0 : long.Parse(exponentText, System.Globalization.CultureInfo.InvariantCulture);
            exponent -= match.Groups[3].Value.Length;
            var trimmed = digits.TrimEnd('0');
            if (trimmed.Length == 0) return "0";
            exponent += digits.Length - trimmed.Length;
            return new StringBuilder(match.Groups[1].Value).Append(trimmed).Append('e').Append(exponent).ToString();
        }
    }
}
