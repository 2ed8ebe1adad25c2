// Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
// $filter: eq ne gt ge lt le, and or not, parentheses, contains/startswith/endswith; literals 'text', numbers, true/false/null, GUIDs, dates.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DataverseStandIn;

public static partial class Records
{
    [GeneratedRegex(@"\s*('(?:[^']|'')*'|\(|\)|,|[^\s(),']+)")]
    private static partial Regex Token();

    public static IEnumerable<JsonObject> Filter(Table table, string? filter, IEnumerable<JsonObject> rows)
    {
        if (string.IsNullOrWhiteSpace(filter)) return rows;
        var tokens = Token().Matches(filter).Select(match => match.Groups[1].Value).ToList();
        int position = 0;
        var predicate = Or();
        if (position != tokens.Count) throw Syntax();
        return rows.Where(predicate).ToList();

        string Peek() => position < tokens.Count ? tokens[position] : "";
        string Next() => position < tokens.Count ? tokens[position++] : throw Syntax();
        void Expect(string token) { if (Next() != token) throw Syntax(); }
        ApiException Syntax() => new(400, "0x80060888", $"Syntax error in $filter at position {position}: '{filter}'.");

        Func<JsonObject, bool> Or()
        {
            var left = And();
            while (Peek() == "or") { position++; var l = left; var r = And(); left = row => l(row) || r(row); }
            return left;
        }
        Func<JsonObject, bool> And()
        {
            var left = Unary();
            while (Peek() == "and") { position++; var l = left; var r = Unary(); left = row => l(row) && r(row); }
            return left;
        }
        Func<JsonObject, bool> Unary()
        {
            string token = Next();
            if (token == "not") { var inner = Unary(); return row => !inner(row); }
            if (token == "(") { var inner = Or(); Expect(")"); return inner; }
            // Only contains, startswith and endswith are parsed as functions here. Dataverse
            // $filter also accepts the lambda operators any and all and its own query functions
            // under the Microsoft.Dynamics.CRM namespace.
            if (token is "contains" or "startswith" or "endswith")
            {
                Expect("(");
                var column = Column(table, Next());
                Expect(",");
                string text = Literal(Next()) as string ?? throw Syntax();
                Expect(")");
                return row => Store.Raw(row[column.LogicalName])?.ToString() is { } value && token switch
                {
                    "contains" => value.Contains(text, StringComparison.OrdinalIgnoreCase),
                    "startswith" => value.StartsWith(text, StringComparison.OrdinalIgnoreCase),
                    _ => value.EndsWith(text, StringComparison.OrdinalIgnoreCase),
                };
            }
            var compared = Column(table, token);
            string op = Next();
            var literal = Literal(Next());
            object? expected;
            try { expected = compared.Coerce(literal); }
            catch (FormatException) { throw new ApiException(400, "0x80060888", $"The literal '{literal}' does not fit the type of '{compared.Wire}'."); }
            return row => Matches(op, Store.Compare(compared.Coerce(Store.Raw(row[compared.LogicalName])), expected)) ?? throw Syntax();
        }
    }

    // The result of a comparison operator on Compare's outcome (null: one side null, where only eq/ne hold).
    public static bool? Matches(string op, int? order) => op switch
    {
        "eq" => order == 0,
        "ne" or "neq" => order != 0,
        "gt" => order > 0,
        "ge" => order >= 0,
        "lt" => order < 0,
        "le" => order <= 0,
        _ => null,
    };

    // An OData literal: 'text' (with '' for '), null, true, false, a number, or a bare GUID or date as text.
    public static object? Literal(string token) => token switch
    {
        "null" => null,
        "true" => true,
        "false" => false,
        _ when token.Length >= 2 && token[0] == '\'' && token[^1] == '\'' => token[1..^1].Replace("''", "'"),
        _ when decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
        _ => token,
    };
}
