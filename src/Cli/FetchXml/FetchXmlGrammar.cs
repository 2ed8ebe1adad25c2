/*
 * Holds the FetchXML rules as static tables and serves two kinds of caller. Editor completion asks
 * GetChildNames, GetAttributeNames and GetAttributeValues what may appear at a given spot, and
 * ExplainOperator supplies operator help text. Validate walks a parsed document and appends coded
 * diagnostics through FetchXmlDocument.AddDiagnostic. Both sides share the Children table, the
 * literal value sets and the operator table, so changing one of them changes completion and
 * validation together. Validation checks the root first, then visits every element it accepts and
 * checks attribute values, required attributes and operand shapes.
 */
using System.Globalization;
using Microsoft.Language.Xml;

namespace BraneNia.Cli.FetchXml;

/// <summary>
/// The static specification of FetchXML: element hierarchy, attribute domains, operators and
/// violations.
/// </summary>
internal static class FetchXmlGrammar
{
    /// <summary>
    /// Maps each known element to the child elements it allows, and names compare ordinally, so
    /// case matters. Every child name listed here is also a key, so Validate can index this table
    /// for any element it has pushed without a lookup failure. Leaf elements map to empty arrays
    /// rather than being absent, so they still count as known.
    /// </summary>
    static readonly Dictionary<string, string[]> Children = new(StringComparer.Ordinal)
    {
        ["fetch"] = ["entity"],
        ["entity"] = ["all-attributes", "attribute", "order", "link-entity", "filter"],
        ["link-entity"] = ["all-attributes", "attribute", "order", "link-entity", "filter"],
        ["filter"] = ["condition", "filter", "link-entity"],
        ["condition"] = ["value"],
        ["attribute"] = [],
        ["all-attributes"] = [],
        ["order"] = [],
        ["value"] = [],
    };

    /// <summary>
    /// Returns the element names to offer for a new or edited child of parent. The editing element
    /// is the one under the cursor and is compared by start position, not by reference.
    /// </summary>
    internal static IEnumerable<string> GetChildNames(IXmlElementSyntax? parent, IXmlElementSyntax editing)
    {
        // With no parent the cursor is at document level, where only the root is valid.
        if (parent is null)
            return ["fetch"];

        // An unknown parent offers nothing at all, not even param.
        if (!Children.TryGetValue(parent.NameNode.FullName, out string[]? names))
            return [];

        // Drops entity when some other entity already sits under this parent, so a second one is
        // never suggested, while an entity being edited still offers its own name. With one entity
        // child, for example, editing that child still offers entity, but adding a new sibling
        // does not. Every known parent, leaves included, gets param appended, so a value element
        // yields just param.
        return names
            .Where(name => name != "entity"
                || !parent.Elements.Any(child => child.NameNode.FullName == "entity"
                    && child.AsNode.SpanStart != editing.AsNode.SpanStart))
            .Append("param");
    }

    /// <summary>
    /// Lists the attribute names completion offers for each element. param shares the single name
    /// attribute with entity, and unlisted elements get none.
    /// </summary>
    internal static string[] GetAttributeNames(string element) => element switch
    {
        "fetch" => ["aggregate", "aggregatelimit", "count", "datasource", "distinct", "latematerialize", "no-lock", "options", "page", "paging-cookie", "returntotalrecordcount", "top", "useraworderby"],
        "entity" or "param" => ["name"],
        "link-entity" => ["name", "from", "to", "alias", "link-type", "intersect"],
        "attribute" => ["name", "alias", "aggregate", "groupby", "distinct", "dategrouping", "usertimezone", "rowaggregate"],
        "order" => ["attribute", "alias", "descending", "entityname"],
        "filter" => ["type", "hint", "isquickfindfields", "overridequickfindrecordlimitenabled", "overridequickfindrecordlimitdisabled"],
        "condition" => ["attribute", "operator", "entityname", "value", "valueof"],
        _ => [],
    };

    /// <summary>
    /// Returns completion values for one attribute. Values that depend on context are chosen here,
    /// everything else falls back to the literal table, and free-text attributes yield an empty
    /// sequence.
    /// </summary>
    internal static IEnumerable<string> GetAttributeValues(
        IXmlElementSyntax element, string attribute)
    {
        string elementName = element.NameNode.FullName;
        // A link-entity directly inside a filter takes the filter link types, and anywhere else it
        // takes the join types. Condition operators come from the keys of the operator table, so
        // every registered operator is offered.
        return (elementName, attribute) switch
        {
            ("link-entity", "link-type") => element.Parent?.NameNode.FullName == "filter"
                ? FilterLinkTypes
                : JoinLinkTypes,
            ("condition", "operator") => Operators.Keys,
            _ => GetLiteralValues(elementName, attribute) ?? [],
        };
    }

    /// <summary>
    /// Gives the fixed value set for an attribute, or null when the attribute takes free text.
    /// Validate skips checking when it gets null, and switches to lenient Boolean parsing when it
    /// gets the shared BooleanValues instance.
    /// </summary>
    static string[]? GetLiteralValues(string element, string attribute) => (element, attribute) switch
    {
        ("fetch", "datasource") => ["retained", "bin"],
        ("fetch", "aggregate" or "distinct" or "latematerialize" or "no-lock" or "returntotalrecordcount" or "useraworderby")
            or ("link-entity", "intersect") => BooleanValues,
        ("attribute", "aggregate") => ["avg", "count", "countcolumn", "max", "min", "sum"],
        ("attribute", "dategrouping") => ["day", "week", "month", "quarter", "year", "fiscal-period", "fiscal-year"],
        ("attribute", "rowaggregate") => ["CountChildren"],
        ("attribute", "groupby" or "distinct" or "usertimezone") or ("order", "descending") => BooleanValues,
        ("filter", "type") => ["and", "or"],
        ("filter", "hint") => ["union"],
        ("filter", "isquickfindfields" or "overridequickfindrecordlimitenabled" or "overridequickfindrecordlimitdisabled") => BooleanValues,
        _ => null,
    };

    /// <summary>
    /// Appends diagnostics to the caller's list instead of stopping at the first problem. A
    /// document without a fetch root yields only FX001.
    /// </summary>
    internal static void Validate(XmlDocumentSyntax root, List<FetchXmlDiagnostic> diagnostics)
    {
        IXmlElementSyntax? fetch = root.RootSyntax;
        // Also catches an empty document: RootSyntax is then null and the diagnostic lands on the
        // end-of-file token.
        if (fetch?.NameNode is not { } rootName || rootName.FullName != "fetch")
        {
            FetchXmlDocument.AddDiagnostic(
                diagnostics,
                (SyntaxNode?)root.RootSyntax?.NameNode ?? root.Eof,
                "FX001",
                "Expected a fetch root element.");
            return;
        }

        int entityCount = fetch.Elements.Count(element => element.NameNode.FullName == "entity");
        // Exactly one entity is required. Zero is tolerated only when fetch holds a param child,
        // since the entity can then come from the parameter. Two or more entities always fail,
        // with or without a param.
        if (entityCount > 1 || entityCount == 0 && !HasFragmentParameter(fetch))
        {
            FetchXmlDocument.AddDiagnostic(
                diagnostics,
                fetch.NameNode,
                "FX002",
                "A fetch element requires exactly one entity.");
        }

        // An explicit stack takes the place of recursion, so deep nesting cannot overflow the call
        // stack.
        var pending = new Stack<IXmlElementSyntax>();
        pending.Push(fetch);
        while (pending.TryPop(out IXmlElementSyntax? element))
        {
            string elementName = element.NameNode.FullName;
            ValidateAttributeValues(element, elementName, diagnostics);

            switch (elementName)
            {
                case "entity" or "attribute":
                    RequireAttribute(element, "name", diagnostics);
                    break;

                case "link-entity":
                    RequireAttribute(element, "name", diagnostics);
                    ValidateLinkType(element, diagnostics);
                    break;

                case "condition":
                    ValidateCondition(element, diagnostics);
                    break;

                // An order needs non-whitespace text in at least one of attribute or alias. Every
                // other order falls through with no check here.
                case "order"
                    when string.IsNullOrWhiteSpace(element.GetAttribute("attribute")?.Value)
                        && string.IsNullOrWhiteSpace(element.GetAttribute("alias")?.Value):
                    FetchXmlDocument.AddDiagnostic(
                        diagnostics,
                        element.NameNode,
                        "FX003",
                        "An order requires an attribute or alias.");
                    break;
            }

            // Children are pushed in reverse so that they pop in document order, which makes the
            // walk depth-first and top to bottom and keeps the diagnostics in that order.
            foreach (IXmlElementSyntax child in element.Elements.Reverse())
            {
                string childName = child.NameNode.FullName;
                // A param child is accepted under any element and is neither checked nor descended
                // into.
                if (childName == "param")
                    continue;

                // Only allowed children are pushed, and each allowed name is a key of Children, so
                // this indexing holds for every popped element. A disallowed child gets FX004 and
                // its subtree is skipped, so nothing inside it is reported.
                if (Array.IndexOf(Children[elementName], childName) >= 0)
                    pending.Push(child);
                else
                {
                    FetchXmlDocument.AddDiagnostic(
                        diagnostics,
                        child.NameNode,
                        "FX004",
                        $"Element '{childName}' is not valid inside '{elementName}'.");
                }
            }
        }
    }

    /// <summary>
    /// Checks each attribute value against its domain and reports FX009 on the value node.
    /// Attributes with no domain and unknown attributes pass unchecked.
    /// </summary>
    static void ValidateAttributeValues(
        IXmlElementSyntax element,
        string elementName,
        List<FetchXmlDiagnostic> diagnostics)
    {
        foreach (XmlAttributeSyntax attribute in element.Attributes)
        {
            string value = attribute.Value;
            // A whole value wrapped in double braces is a placeholder filled in later, so its real
            // value cannot be judged yet.
            if (IsValueParameter(value))
                continue;

            string attributeName = attribute.NameNode.FullName;
            string? expected = null;

            // These four fetch attributes are counts, so they are checked as numbers rather than
            // against a list.
            if (elementName == "fetch"
                && attributeName is "top" or "count" or "page" or "aggregatelimit")
            {
                // Invariant culture with integer style allows surrounding whitespace and a sign
                // but no thousands separators. Zero, negatives and values beyond Int32 all fail,
                // so "0" and "-3" are both reported.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                    || number <= 0)
                {
                    expected = "a positive integer";
                }
            }
            else if (GetLiteralValues(elementName, attributeName) is { } literals)
            {
                // This is a reference comparison: only a set that is the BooleanValues instance
                // itself gets lenient parsing.
                if (literals == BooleanValues)
                {
                    // bool.TryParse ignores case and surrounding whitespace, so "True" and " false
                    // " pass. The trimmed check after it also admits "1" and "0".
                    if (!bool.TryParse(value, out _))
                    {
                        string trimmed = value.Trim();
                        if (trimmed is not ("1" or "0"))
                            expected = "a Boolean value (true, false, 1, or 0)";
                    }
                }
                else if (Array.IndexOf(literals, value) < 0)
                {
                    // Other literal sets match exactly and ordinally, so "AND" as a filter type
                    // fails where "and" passes.
                    expected = "one of " + string.Join(", ", literals);
                }
            }

            if (expected is not null)
            {
                FetchXmlDocument.AddDiagnostic(
                    diagnostics,
                    attribute.ValueNode,
                    "FX009",
                    $"Attribute '{attributeName}' on '{elementName}' requires {expected}.");
            }
        }

    }

    /// <summary>
    /// Reports FX005 when a link-type is outside the set allowed for its position.
    /// </summary>
    static void ValidateLinkType(IXmlElementSyntax element, List<FetchXmlDiagnostic> diagnostics)
    {
        XmlAttributeSyntax? attribute = element.GetAttribute("link-type");
        string? value = attribute?.Value;
        // A placeholder skips the check entirely. A missing attribute gives null, which is not a
        // placeholder, so it goes on to be checked.
        if (IsValueParameter(value))
            return;

        bool filter = element.Parent?.NameNode.FullName == "filter";
        // Outside a filter a missing link-type is accepted, but inside a filter it is required.
        // IndexOf on null finds nothing there, and the diagnostic then falls back to the element
        // name.
        bool supported = filter
            ? Array.IndexOf(FilterLinkTypes, value) >= 0
            : value is null || Array.IndexOf(JoinLinkTypes, value) >= 0;
        if (supported)
            return;

        string expected = filter
            ? "any, not any, all, or not all"
            : "inner, outer, exists, in, or matchfirstrowusingcrossapply";
        FetchXmlDocument.AddDiagnostic(
            diagnostics,
            (SyntaxNode?)attribute?.ValueNode ?? element.NameNode,
            "FX005",
            $"Expected link-type {expected}.");
    }

    /// <summary>
    /// Requires the attribute and operator attributes, then checks that the operands match the
    /// shape the operator expects.
    /// </summary>
    static void ValidateCondition(IXmlElementSyntax element, List<FetchXmlDiagnostic> diagnostics)
    {
        // The attribute check only reports, while the operator check also gates everything after
        // it.
        RequireAttribute(element, "attribute", diagnostics);
        if (!RequireAttribute(element, "operator", diagnostics))
            return;

        // Cannot be null here, because RequireAttribute returned true only for a present,
        // non-blank operator.
        XmlAttributeSyntax operatorAttribute = element.GetAttribute("operator")!;
        if (IsValueParameter(operatorAttribute.Value))
            return;

        if (!Operators.TryGetValue(operatorAttribute.Value, out OperandForm form))
        {
            FetchXmlDocument.AddDiagnostic(
                diagnostics,
                operatorAttribute.ValueNode,
                "FX006",
                $"Unknown FetchXML operator '{operatorAttribute.Value}'.");
            return;
        }

        // A param child may supply the operands, so the shape check is skipped.
        if (HasFragmentParameter(element))
            return;

        bool hasValue = element.GetAttribute("value") is not null;
        XmlAttributeSyntax? valueOf = element.GetAttribute("valueof");
        bool hasValueOf = valueOf is not null;
        // valueof counts as filled only when it has non-whitespace text, while value counts as
        // soon as the attribute exists, even when empty.
        bool filledValueOf = !string.IsNullOrWhiteSpace(valueOf?.Value);
        int valueCount = element.Elements.Count(child => child.NameNode.FullName == "value");

        // Value elements are counted, not inspected. For example, between with two value children
        // is valid and with three is not. eq with value="5" is valid, eq with valueof="revenue" is
        // valid, and eq with both is not.
        bool valid = form switch
        {
            OperandForm.None => !hasValue && !hasValueOf && valueCount == 0,
            OperandForm.Value => hasValue && !hasValueOf && valueCount == 0,
            // A comparison may compare with a value attribute or another column.
            OperandForm.Comparison => (hasValue && !hasValueOf
                || !hasValue && filledValueOf) && valueCount == 0,
            OperandForm.Pair => !hasValue && !hasValueOf && valueCount == 2,
            OperandForm.List => !hasValue && !hasValueOf && valueCount > 0,
            _ => false
        };

        if (!valid)
        {
            string expected = form switch
            {
                OperandForm.None => "no operand",
                OperandForm.Value => "a value attribute",
                OperandForm.Comparison => "either a value attribute or a non-empty valueof attribute",
                OperandForm.Pair => "exactly two value elements",
                OperandForm.List => "one or more value elements",
                _ => throw new InvalidOperationException()
            };
            FetchXmlDocument.AddDiagnostic(
                diagnostics,
                operatorAttribute.ValueNode,
                "FX007",
                $"Operator '{operatorAttribute.Value}' requires {expected}.");
        }
    }

    /// <summary>
    /// Matches a value wrapped in double braces, such as {{status}}, using ordinal comparison. null
    /// is never a placeholder.
    /// </summary>
    static bool IsValueParameter(string? value)
        => value is not null && value.StartsWith("{{", StringComparison.Ordinal)
            && value.EndsWith("}}", StringComparison.Ordinal);

    /// <summary>
    /// A param child marks its element as a fragment whose missing parts arrive through the
    /// parameter.
    /// </summary>
    static bool HasFragmentParameter(IXmlElementSyntax element)
        => element.Elements.Any(child => child.NameNode.FullName == "param");

    /// <summary>
    /// Returns true when the attribute has non-whitespace text. Otherwise it reports FX008 on the
    /// attribute name when the attribute exists but is blank, or on the element name when it is
    /// absent.
    /// </summary>
    static bool RequireAttribute(
        IXmlElementSyntax element,
        string name,
        List<FetchXmlDiagnostic> diagnostics)
    {
        XmlAttributeSyntax? attribute = element.GetAttribute(name);
        if (!string.IsNullOrWhiteSpace(attribute?.Value))
            return true;

        FetchXmlDocument.AddDiagnostic(
            diagnostics,
            attribute?.NameNode ?? element.NameNode,
            "FX008",
            $"Element '{element.NameNode.FullName}' requires a non-empty '{name}' attribute.");
        return false;
    }

    /// <summary>
    /// Builds the operator table, keyed by name with ordinal comparison. Dictionary.Add throws on a
    /// name registered twice, so a duplicate would make the static initializer throw.
    /// </summary>
    static Dictionary<string, OperandForm> CreateOperators()
    {
        var operators = new Dictionary<string, OperandForm>(StringComparer.Ordinal);
        void Register(OperandForm form, params string[] names)
        {
            foreach (string name in names)
                operators.Add(name, form);
        }

        Register(OperandForm.None,
            "null", "not-null", "eq-businessid", "ne-businessid", "eq-userid", "ne-userid",
            "eq-userlanguage", "eq-userteams", "eq-useroruserteams", "eq-useroruserhierarchy",
            "eq-useroruserhierarchyandteams", "yesterday", "today", "tomorrow", "last-seven-days",
            "next-seven-days", "last-week", "this-week", "next-week", "last-month", "this-month",
            "next-month", "last-year", "this-year", "next-year", "last-fiscal-period",
            "this-fiscal-period", "next-fiscal-period", "last-fiscal-year", "this-fiscal-year",
            "next-fiscal-year");
        Register(OperandForm.Comparison, "eq", "ne", "gt", "ge", "lt", "le");
        Register(OperandForm.Value,
            "neq", "like", "not-like", "begins-with", "not-begin-with", "ends-with",
            "not-end-with", "above", "eq-or-above", "under", "eq-or-under", "not-under", "on",
            "on-or-after", "on-or-before", "in-fiscal-period", "in-fiscal-year", "last-x-hours",
            "last-x-days", "last-x-weeks", "last-x-months", "last-x-years",
            "last-x-fiscal-periods", "last-x-fiscal-years", "next-x-hours", "next-x-days",
            "next-x-weeks", "next-x-months", "next-x-years", "next-x-fiscal-periods",
            "next-x-fiscal-years", "olderthan-x-minutes", "olderthan-x-hours",
            "olderthan-x-days", "olderthan-x-weeks", "olderthan-x-months", "olderthan-x-years");
        Register(OperandForm.Pair,
            "between",
            "not-between",
            "in-fiscal-period-and-year",
            "in-or-after-fiscal-period-and-year",
            "in-or-before-fiscal-period-and-year");
        Register(OperandForm.List, "in", "not-in", "contain-values", "not-contain-values");
        return operators;
    }

    /// <summary>
    /// Builds hover text from the operator name, an optional description line and a line on the
    /// operand shape. Unknown names return null.
    /// </summary>
    internal static string? ExplainOperator(string operation)
    {
        if (!Operators.TryGetValue(operation, out OperandForm form))
            return null;

        string? description = operation switch
        {
            "eq" => "Tests whether the operands are equal.",
            "ne" or "neq" => "Tests whether the operands differ.",
            "gt" => "Tests whether the column is greater than the operand.",
            "ge" => "Tests whether the column is greater than or equal to the operand.",
            "lt" => "Tests whether the column is less than the operand.",
            "le" => "Tests whether the column is less than or equal to the operand.",
            "null" => "Tests whether the column has no value.",
            "not-null" => "Tests whether the column has a value.",
            "in" => "Tests whether the column matches any value in the list.",
            "not-in" => "Tests whether the column matches none of the values in the list.",
            "like" => "Matches a text pattern. Use % for any sequence of characters.",
            "not-like" => "Excludes text that matches the pattern.",
            "eq-userid" => "Tests whether the column matches the calling user's ID.",
            "contain-values" => "Tests whether a multi-select choice includes the specified options.",
            "not-contain-values" => "Tests whether a multi-select choice excludes the specified options.",
            _ => null
        };
        string? shape = form switch
        {
            OperandForm.None => "Takes no value.",
            OperandForm.Value => "Supply a value attribute.",
            OperandForm.Comparison => "Supply a value attribute or use valueof to compare with another column.",
            OperandForm.Pair => "Supply two <value> elements.",
            OperandForm.List => "Supply one or more <value> elements.",
            _ => null
        };
        // For example, "eq" yields three lines: the name, the equality sentence and the comparison
        // shape. "above" has no description, so it yields two lines.
        return $"{operation}\n{(description is null ? "" : description + "\n")}{shape}";
    }

    /// <summary>
    /// Created once when the type is initialized. Validate, completion and ExplainOperator all read
    /// this one table.
    /// </summary>
    static readonly Dictionary<string, OperandForm> Operators = CreateOperators();
    /// <summary>
    /// Validation compares this by reference, so a Boolean set in the literal table must be this
    /// instance, not an equal copy.
    /// </summary>
    static readonly string[] BooleanValues = ["true", "false"];
    /// <summary>
    /// Allowed only for a link-entity whose parent is a filter. Two of the values contain spaces,
    /// and all must match exactly.
    /// </summary>
    static readonly string[] FilterLinkTypes = ["any", "not any", "all", "not all"];
    static readonly string[] JoinLinkTypes = ["inner", "outer", "exists", "in", "matchfirstrowusingcrossapply"];

    /// <summary>
    /// The operand shape a condition operator expects, which drives both validation and help text.
    /// </summary>
    enum OperandForm
    {
        /// <summary>
        /// No value attribute, no valueof and no value elements.
        /// </summary>
        None,
        /// <summary>
        /// A value attribute and nothing else.
        /// </summary>
        Value,
        /// <summary>
        /// A value attribute or a non-empty valueof, never both.
        /// </summary>
        Comparison,
        /// <summary>
        /// Exactly two value elements.
        /// </summary>
        Pair,
        /// <summary>
        /// At least one value element.
        /// </summary>
        List
    }
}
