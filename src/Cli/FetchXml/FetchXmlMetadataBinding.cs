/*
 * Answers editor questions about an XML query using table metadata supplied through delegates:
 * hover text for tables and columns, value completions, join choices between two tables, option
 * sets for condition values, and diagnostics. Every metadata lookup goes through GetTable, which
 * checks the optional table-name set before calling the metadata delegate. With no set, any name
 * is passed through; with a set, only known tables are. A column reference is resolved by walking
 * up to the enclosing entity or link-entity, or through an entityname alias matched against the
 * names declared in the document. Blank attribute values, and values containing "{{", are treated
 * as unset throughout, and param subtrees are never scanned.
 */
using Microsoft.Language.Xml;

using BraneNia.Environments;
using BraneNia.FetchXml;

namespace BraneNia.Cli.FetchXml;

internal sealed class FetchXmlMetadataBinding
{
    /// <summary>
    /// A null set disables several features: GetTable passes any name to _getTable, name completion
    /// calls _requestCatalog and returns nothing, and unknown-table diagnostics are not raised.
    /// </summary>
    private IReadOnlySet<string> _tableNames;
    private Func<string, ExplorerTableMetadata> _getTable;
    private Action _requestCatalog;
    /// <summary>
    /// Optional; when null, GetConditionChoices always returns null. It receives the table/column
    /// pair and the metadata type name derived from the column type.
    /// </summary>
    private Func<DataverseChoiceColumn, string, DataverseChoiceOptions> _getChoices;

    public FetchXmlMetadataBinding(IReadOnlySet<string> tableNames, Func<string, ExplorerTableMetadata> getTable, Action requestCatalog = null, Func<DataverseChoiceColumn, string, DataverseChoiceOptions> getChoices = null)
    {
        _tableNames = tableNames;
        _getTable = getTable;
        _requestCatalog = requestCatalog;
        _getChoices = getChoices;
    }

    /// <summary>
    /// Preferred marks entries to rank ahead of the rest, such as related tables or join columns.
    /// Symbol is a kind tag such as "table", "navigation" or a column category from ColumnSymbol.
    /// </summary>
    internal readonly record struct Suggestion(string Name, string Detail = null, bool Preferred = false, string Symbol = null);

    internal string DescribeTable(IXmlElementSyntax element)
    {
        var name = ReadName(element);
        var table = GetTable(name);
        if (table == null)
        {
            return null;
        }

        // Shows the display name with the logical name in parentheses, e.g. "Account (account)".
        // It uses just the logical name when the display name is blank or identical. The type and
        // description lines are added only when present.
        var display = string.IsNullOrWhiteSpace(table.DisplayName) || table.DisplayName == name ? name : table.DisplayName + " (" + name + ")";
        return display + (string.IsNullOrWhiteSpace(table.TableType) ? "" : "\nType: " + table.TableType) + (string.IsNullOrWhiteSpace(table.Description) ? "" : "\n\n" + table.Description);
    }

    /// <summary>
    /// Lists the ways a link-entity for linked can join parent, reading only parent's relations.
    /// Returns null when parent's metadata is unavailable, and an empty array when no relation
    /// connects the two tables.
    /// </summary>
    internal FetchXmlRelationshipChoice[] RelationshipChoices(string parent, string linked)
    {
        var table = GetTable(parent);
        if (table == null)
        {
            return null;
        }

        var result = new List<FetchXmlRelationshipChoice>();
        var seen = new HashSet<FetchXmlRelationshipLink>();
        foreach (var relation in table.Relations)
        {
            // Outwards means parent is the referenced side, so the link's from column lives on
            // linked; inwards is the reverse. A relation from a table to itself satisfies both and
            // yields one choice in each direction.
            var outwards = relation.ReferencedEntity == parent && relation.ReferencingEntity == linked;
            var inwards = relation.ReferencingEntity == parent && relation.ReferencedEntity == linked;
            if (outwards)
            {
                Add(relation, relation.ReferencingAttribute, relation.ReferencedAttribute, relation.Entity1IntersectAttribute, relation.Entity2IntersectAttribute);
            }

            if (inwards)
            {
                Add(relation, relation.ReferencedAttribute, relation.ReferencingAttribute, relation.Entity2IntersectAttribute, relation.Entity1IntersectAttribute);
            }
        }

        // Sorting by label, ignoring case, makes the order independent of the metadata's relation
        // order.
        return [.. result.OrderBy(choice => choice.Label, StringComparer.OrdinalIgnoreCase)];

        void Add(ExplorerRelation relation, string from, string to, string parentIntersect, string linkedIntersect)
        {
            FetchXmlRelationshipLink choice;
            // A many-to-many relation becomes a link to the intersect table, from its parent-side
            // column to parent's primary id. It carries a nested link from linked's primary id to
            // the intersect's linked-side column. If linked's primary id is missing or invalid,
            // the whole choice is dropped.
            if (relation.Kind == ExplorerRelationKind.ManyToMany)
            {
                var linkedSide = CreateLink(linked, GetTable(linked)?.PrimaryIdAttribute, linkedIntersect);
                choice = linkedSide == null ? null : CreateLink(relation.IntersectEntityName, parentIntersect, table.PrimaryIdAttribute, linkedSide);
            }
            else
            {
                choice = CreateLink(linked, from, to);
            }

            // seen discards links equal to one already added, so relations that produce the same
            // columns appear once.
            if (choice != null && seen.Add(choice))
            {
                // Label example: "contact_customer (parentcustomerid → accountid)". It falls back
                // to the linked table name when the relation has no schema name.
                result.Add(new FetchXmlRelationshipChoice($"{relation.SchemaName ?? linked} ({choice.From} → {choice.To})", choice));
            }
        }
    }

    /// <summary>
    /// Returns null unless the table and both column names consist only of ASCII letters, digits or
    /// underscores. A null child is allowed, and null results are skipped by callers in this class.
    /// </summary>
    internal static FetchXmlRelationshipLink CreateLink(string name, string from, string to, FetchXmlRelationshipLink child = null)
    {
        return ValidIdentifier(name) && ValidIdentifier(from) && ValidIdentifier(to) ? new FetchXmlRelationshipLink(name, from, to, child) : null;
    }

    internal static bool ValidIdentifier(string value)
    {
        return !string.IsNullOrEmpty(value) && value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
    }

    /// <summary>
    /// Chooses the table that owns the column by attribute. A link-entity's from column belongs to
    /// the linked table itself and its to column to the enclosing table. attribute, condition and
    /// order columns belong to their entityname target or the enclosing table. Returns null for
    /// other attributes, unset values, or columns absent from the metadata.
    /// </summary>
    internal string DescribeColumn(XmlDocumentSyntax document, FetchXmlCompletionContext context)
    {
        var element = context.Element;
        var attribute = context.AttributeName;
        var name = ReadValue(element, attribute);
        var table = element.Name switch
        {
            "link-entity" when attribute == "from" => ReadName(element),
            "link-entity" when attribute == "to" => ReadName(TableOf(element.Parent)),
            _ when IsColumnAttribute(element.Name, attribute) => ColumnTable(document, element),
            _ => null
        };
        if (table == null || name == null)
        {
            return null;
        }

        var column = FindColumn(table, name);
        if (column == null)
        {
            return null;
        }

        // E.g. "Full Name (contact.fullname)" followed by "Type: String" when ColumnType is
        // "StringType".
        var display = string.IsNullOrWhiteSpace(column.DisplayName) || column.DisplayName == name ? table + "." + name : $"{column.DisplayName} ({table}.{name})";
        return display + "\nType: " + NormalizeType(column.ColumnType) + (string.IsNullOrWhiteSpace(column.Description) ? "" : "\n\n" + column.Description);
    }

    // The Choices record for the condition whose value the caret is editing, whether as its value text or its
    // `<value>` element; or null outside one and when no choice option set can be attributed.
    internal DataverseChoiceOptions GetConditionChoices(XmlDocumentSyntax document, FetchXmlCompletionContext context)
    {
        if (_getChoices == null)
        {
            return null;
        }

        IXmlElementSyntax condition;
        // Multi-value operators keep each value in a value child element, so the condition is the
        // element's parent. Single-value comparison operators keep it in the condition's own value
        // attribute.
        if (context.Kind == FetchXmlCompletionKind.ConditionValue && context.Element.Parent is { } parent && ReadValue(parent, "operator") is "in" or "not-in" or "contain-values" or "not-contain-values")
        {
            condition = parent;
        }
        else if (context.Kind == FetchXmlCompletionKind.AttributeValue && context.AttributeName == "value" && context.Element?.Name == "condition" && ReadValue(context.Element, "operator") is "eq" or "ne" or "gt" or "ge" or "lt" or "le")
        {
            condition = context.Element;
        }
        else
        {
            return null;
        }

        var table = ColumnTable(document, condition);
        var column = FindColumn(table, ReadValue(condition, "attribute"));
        // A null table already makes FindColumn return null through GetTable, so checking table
        // afterwards still covers that case.
        if (table == null || column?.LogicalName == null)
        {
            return null;
        }

        // Only column types for which MetadataTypeForColumn returns a name reach the delegate; all
        // others give null.
        var type = DataverseChoiceOptions.MetadataTypeForColumn(column.ColumnType);
        return type == null ? null : _getChoices(new DataverseChoiceColumn(table, column.LogicalName), type);
    }

    /// <summary>
    /// Returns suggestions for the attribute value under the caret. Returns null when the
    /// element/attribute pair is not one handled here or required metadata is missing.
    /// </summary>
    internal IEnumerable<Suggestion> CompleteValue(XmlDocumentSyntax document, FetchXmlCompletionContext context, string valuePrefix)
    {
        var element = context.Element;
        var attribute = context.AttributeName;
        var elementName = element.Name;

        if (attribute == "name" && elementName is "entity" or "link-entity")
        {
            if (_tableNames == null)
            {
                _requestCatalog?.Invoke();
                return null;
            }

            // Tables related to the enclosing table, including many-to-many intersect tables, are
            // marked preferred, but every catalog table is still offered.
            var related = elementName == "link-entity" ? RelatedTables(ReadName(TableOf(element.Parent))) : [];
            return _tableNames.Select(name => new Suggestion(name, Preferred: related.Contains(name), Symbol: "table"));
        }

        if (attribute == "entityname" && elementName is "condition" or "order")
        {
            // Offers each alias or table name that ScopeNames can resolve unambiguously, the same
            // set ResolveScope accepts.
            return ScopeNames(document).Select(entry => new Suggestion(entry.Key, Symbol: "navigation"));
        }

        if (elementName == "link-entity" && attribute is "from" or "to")
        {
            var linked = ReadName(element);
            var parent = ReadName(TableOf(element.Parent));
            // The other join attribute narrows the preferred set. For example, with to="accountid"
            // already set, completing from prefers only linked columns that a relation pairs with
            // accountid. All columns of the target table are still returned.
            var otherSide = ReadValue(element, attribute == "from" ? "to" : "from");
            var joins = Joins(parent, linked);
            IEnumerable<string> names = attribute == "from"
                ? joins.Where(join => otherSide == null || join.ParentColumn == otherSide).Select(join => join.LinkedColumn)
                : joins.Where(join => otherSide == null || join.LinkedColumn == otherSide).Select(join => join.ParentColumn);
            return Columns(attribute == "from" ? linked : parent, [.. names]);
        }

        if (elementName == "condition" && attribute == "operator")
        {
            // Without metadata for the condition's column, operators cannot be filtered, so
            // nothing is offered.
            var column = FindColumn(ColumnTable(document, element), ReadValue(element, "attribute"));
            return column == null
                ? null
                : FetchXmlGrammar.GetAttributeValues(element, attribute).Where(operation => SupportsOperator(column.ColumnType, operation)).Select(operation => new Suggestion(operation));
        }

        if (elementName == "condition" && attribute == "valueof")
        {
            // A dotted prefix such as "a.na" completes columns of the table aliased a, each
            // returned as "a.<column>". The split is at the first dot, and an unresolved alias
            // yields no columns.
            var separator = valuePrefix.IndexOf('.');
            if (separator >= 0)
            {
                var qualifier = valuePrefix[..separator];
                return Columns(ResolveScope(document, qualifier))
                    .Select(column => column with { Name = qualifier + "." + column.Name });
            }
            // Without a dot, the condition's own table columns come first, followed by every
            // resolvable alias with a trailing dot.
            return Columns(ColumnTable(document, element)).Concat(ScopeNames(document).Select(entry => new Suggestion(entry.Key + ".", "Table or link alias", Symbol: "navigation")));
        }

        return IsColumnAttribute(elementName, attribute) ? Columns(ColumnTable(document, element)) : null;
    }

    /// <summary>
    /// Adds FX101 for tables missing from the catalog and FX102 for columns missing from a table
    /// that has column metadata. Adds FX103 for operators that SupportsOperator rejects. Nothing is
    /// reported when the document has no root.
    /// </summary>
    internal void Validate(XmlDocumentSyntax document, List<FetchXmlDiagnostic> diagnostics)
    {
        var start = document.RootSyntax?.AsNode;
        if (start == null)
        {
            return;
        }

        // The predicate stops descent into param elements, so their contents are neither checked
        // nor used as scopes.
        foreach (var node in start.DescendantNodesAndSelf(node => node is not IXmlElementSyntax { Name: "param" }))
        {
            if (node is not IXmlElementSyntax element)
            {
                continue;
            }

            var name = element.Name;
            if (name is "entity" or "link-entity")
            {
                var table = ReadName(element);
                // Reported only when the catalog is loaded: with a null set, the comparison yields
                // null rather than false.
                if (table != null && _tableNames?.Contains(table) == false)
                {
                    AddDiagnostic(element, "name", "FX101", $"Table '{table}' does not exist in the selected environment.");
                }
                if (name == "link-entity")
                {
                    // from names a column on the linked table and to a column on the enclosing
                    // table, matching DescribeColumn.
                    AddColumnDiagnostic(element, "from", ReadName(element), null);
                    AddColumnDiagnostic(element, "to", ReadName(TableOf(element.Parent)), null);
                }
            }

            // Computed for every element, but used only by attribute, condition and order
            // elements.
            var columnTable = ColumnTable(document, element);
            if (name == "attribute")
            {
                AddColumnDiagnostic(element, "name", columnTable);
            }
            else if (name is "condition" or "order")
            {
                AddColumnDiagnostic(element, "attribute", columnTable);
            }

            if (name == "condition")
            {
                var rawValueOf = ReadValue(element, "valueof");
                if (rawValueOf != null)
                {
                    var separator = rawValueOf.IndexOf('.');
                    // A valueof of "a.fullname" is checked as column fullname on the table aliased
                    // a; without a dot it refers to the condition's own table. An unresolved alias
                    // gives a null table, and no diagnostic.
                    AddColumnDiagnostic(element, "valueof", separator < 0 ? columnTable : ResolveScope(document, rawValueOf[..separator]), separator < 0 ? rawValueOf : rawValueOf[(separator + 1)..]);
                }
                var column = FindColumn(columnTable, ReadValue(element, "attribute"));
                if (column != null)
                {
                    var operation = ReadValue(element, "operator");
                    if (operation != null && !SupportsOperator(column.ColumnType, operation))
                    {
                        AddDiagnostic(element, "operator", "FX103", $"Operator '{operation}' is not supported for the '{column.LogicalName}' column.");
                    }
                }
            }
        }

        void AddColumnDiagnostic(IXmlElementSyntax element, string attribute, string table, string name = null)
        {
            name ??= ReadValue(element, attribute);
            if (name == null || table == null)
            {
                return;
            }

            var metadata = GetTable(table);
            // Tables whose column list is null or empty are skipped, so metadata without loaded
            // columns never yields FX102.
            if (metadata?.Columns is not { Length: > 0 })
            {
                return;
            }

            if (!metadata.Columns.Any(column => column.LogicalName == name))
            {
                AddDiagnostic(element, attribute, "FX102", $"Column '{name}' does not exist on table '{table}'.");
            }
        }

        void AddDiagnostic(IXmlElementSyntax element, string attribute, string code, string message)
        {
            FetchXmlDocument.AddDiagnostic(diagnostics, element.GetAttribute(attribute).ValueNode, code, message);
        }
    }

    /// <summary>
    /// Returns an empty sequence when the table is unknown. preferred only sets each entry's flag;
    /// it neither filters nor reorders.
    /// </summary>
    private IEnumerable<Suggestion> Columns(string table, HashSet<string> preferred = null)
    {
        var metadata = GetTable(table);
        return metadata?.Columns?.Where(column => !string.IsNullOrEmpty(column.LogicalName))
            .Select(column => new Suggestion(column.LogicalName, column.DisplayName, preferred?.Contains(column.LogicalName) ?? false, ColumnSymbol(column.ColumnType))) ?? [];
    }

    private static string ColumnSymbol(string columnType)
    {
        return NormalizeType(columnType) switch
        {
            "String" or "Memo" => "text",
            "Boolean" => "boolean",
            "DateTime" => "dateTime",
            "BigInt" or "Decimal" or "Double" or "Integer" or "Money" or "Picklist" or "State" or "Status" => "number",
            "Customer" or "Lookup" or "Owner" => "lookup",
            _ => "column",
        };
    }

    /// <summary>
    /// Strips a trailing "Type", so "StringType" and "String" map to the same name for symbols,
    /// hover text and operator checks.
    /// </summary>
    private static string NormalizeType(string columnType) => columnType.EndsWith("Type", StringComparison.Ordinal) ? columnType[..^4] : columnType;

    private ExplorerColumn FindColumn(string table, string name)
    {
        if (name == null)
        {
            return null;
        }

        return GetTable(table)?.Columns?.FirstOrDefault(column => column.LogicalName == name);
    }

    private ExplorerTableMetadata GetTable(string name)
    {
        // With no catalog every non-null name reaches _getTable; with one, names outside it are
        // rejected before the delegate is called.
        return name != null && (_tableNames?.Contains(name) ?? true) ? _getTable(name) : null;
    }

    /// <summary>
    /// Collects the table on the other side of every relation touching parent, plus every
    /// relation's intersect table, to rank name completions.
    /// </summary>
    private HashSet<string> RelatedTables(string parent)
    {
        var results = new HashSet<string>(StringComparer.Ordinal);
        foreach (var relation in GetTable(parent)?.Relations ?? [])
        {
            if (relation.ReferencedEntity == parent && relation.ReferencingEntity is { } referencing)
            {
                results.Add(referencing);
            }
            if (relation.ReferencingEntity == parent && relation.ReferencedEntity is { } referenced)
            {
                results.Add(referenced);
            }
            if (relation.IntersectEntityName is { } intersect)
            {
                results.Add(intersect);
            }
        }
        return results;
    }

    /// <summary>
    /// Yields (linked-side column, parent-side column) pairs for relations in either direction.
    /// Relations missing either attribute are skipped. A relation from a table to itself yields
    /// both orientations.
    /// </summary>
    private IEnumerable<(string LinkedColumn, string ParentColumn)> Joins(string parent, string linked)
    {
        if (parent == null || linked == null)
        {
            yield break;
        }

        foreach (var relation in GetTable(parent)?.Relations ?? [])
        {
            if (relation.ReferencedAttribute is not { } referenced || relation.ReferencingAttribute is not { } referencing)
            {
                continue;
            }

            if (relation.ReferencedEntity == parent && relation.ReferencingEntity == linked)
            {
                yield return (referencing, referenced);
            }

            if (relation.ReferencingEntity == parent && relation.ReferencedEntity == linked)
            {
                yield return (referenced, referencing);
            }
        }
    }

    private static bool IsColumnAttribute(string element, string attribute)
    {
        return (element == "attribute" && attribute == "name") ||
               ((element == "condition" || element == "order") && attribute == "attribute");
    }

    private static string ColumnTable(XmlDocumentSyntax document, IXmlElementSyntax element)
    {
        // An entityname alias overrides the enclosing table; an alias that is unknown or ambiguous
        // gives null.
        var alias = ReadValue(element, "entityname");
        return alias == null ? ReadName(TableOf(element.Parent)) : ResolveScope(document, alias);
    }

    private static string ResolveScope(XmlDocumentSyntax document, string alias)
    {
        return ScopeNames(document).FirstOrDefault(entry => entry.Key == alias).Value;
    }

    private static IEnumerable<KeyValuePair<string, string>> ScopeNames(XmlDocumentSyntax document)
    {
        var start = document.RootSyntax?.AsNode;
        if (start == null)
        {
            return [];
        }

        // Keys are each element's alias, or its table name when it has none. Any key declared
        // twice is dropped. For example, two unaliased link-entity elements for contact make
        // "contact" unresolvable, while aliases c1 and c2 each map to contact.
        return start.DescendantNodes(node => node is not IXmlElementSyntax { Name: "param" }).OfType<IXmlElementSyntax>()
            .Where(element => element.Name is "entity" or "link-entity")
            .Select(element => new { Name = ReadName(element), Alias = ReadValue(element, "alias") })
            .Where(entry => entry.Name != null)
            .GroupBy(entry => entry.Alias ?? entry.Name, StringComparer.Ordinal)
            .Where(group => group.Take(2).Count() == 1)
            .Select(group => new KeyValuePair<string, string>(group.Key, group.First().Name));
    }

    private static IXmlElementSyntax TableOf(IXmlElementSyntax element)
    {
        // Starts at the given element itself, so passing element.Parent finds the nearest
        // enclosing table element. Returns null when none exists or the input is null.
        while (element != null && element.Name is not "entity" and not "link-entity")
        {
            element = element.Parent;
        }

        return element;
    }

    private static string ReadName(IXmlElementSyntax element)
    {
        return element == null ? null : ReadValue(element, "name");
    }

    private static string ReadValue(IXmlElementSyntax element, string attribute)
    {
        var value = element.GetAttribute(attribute)?.Value;
        // Blank values and values containing "{{" count as unset, so callers neither look them up
        // nor flag them.
        return string.IsNullOrWhiteSpace(value) || value.Contains("{{", StringComparison.Ordinal) ? null : value;
    }

    private static bool SupportsOperator(string columnType, string operation)
    {
        var type = NormalizeType(columnType);
        // Types outside this list, including unknown ones, accept every operator.
        var applies = type is "BigInt" or "Boolean" or "Customer" or "DateTime" or "Decimal" or "Double" or "Integer" or "Lookup" or "Memo" or "Money" or "MultiSelectPicklist" or "Owner" or "Picklist" or "State" or "Status" or "String" or "Uniqueidentifier";
        if (!applies)
        {
            return true;
        }

        // Date-relative operators, e.g. last-x-days or in-fiscal-year, apply only to DateTime
        // columns.
        if (operation.StartsWith("last-", StringComparison.Ordinal) || operation.StartsWith("this-", StringComparison.Ordinal) || operation.StartsWith("next-", StringComparison.Ordinal) || operation.StartsWith("olderthan-", StringComparison.Ordinal) || operation.Contains("fiscal-", StringComparison.Ordinal))
        {
            return type == "DateTime";
        }

        // Operators not matched here, such as eq or null, are accepted for every listed type.
        return operation switch
        {
            "today" or "yesterday" or "tomorrow" or "on" or "on-or-before" or "on-or-after" => type == "DateTime",
            "like" or "not-like" or "begins-with" or "not-begin-with" or "ends-with" or "not-end-with" => type is "Memo" or "String",
            "contain-values" or "not-contain-values" => type == "MultiSelectPicklist",
            "eq-userteams" or "eq-useroruserteams" or "eq-useroruserhierarchy" or "eq-useroruserhierarchyandteams" => type == "Owner",
            _ => true
        };
    }
}
