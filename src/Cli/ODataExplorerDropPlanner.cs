/*
 * Works out where and how to edit an OData query URL when a schema item (table, column,
 * relationship or alternate key) is dropped at a text offset. Plan parses the URL, finds the
 * service root and the nested $expand scope around the caret, binds that scope to an entity shape,
 * then sends the drop to a key, relationship, expansion, filter or select/order-by helper. Every
 * helper returns insert-only edits positioned against the untouched original text. Returning null
 * signals a column or table drop that is not handled at all, while an empty array means the drop
 * applies but produces no edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneNia.OData;

namespace BraneNia.Cli;

internal static class ODataExplorerDropPlanner
{
  /// <summary>
  /// The uint casts make a negative offset look huge, so a single comparison rejects offsets before
  /// the start and past the end of the text.
  /// </summary>
  public static ODataExplorerDropEdit[] Plan(
    ODataExplorerDrop drop,
    DataverseODataSchema schema,
    Uri organization)
  {
    string text = drop.Target;
    if ((uint)drop.Offset > (uint)text.Length)
      return Array.Empty<ODataExplorerDropEdit>();
    var syntax = ODataUrlSyntax.Parse(text);
    // An offset inside the fragment lies past queryEnd, so column and table drops there give null
    // and relationship and key drops give no edits.
    int queryEnd = FindQueryEnd(text);
    if (drop.Offset > queryEnd)
      return drop.Relationship is null && drop.KeyColumns is null ? null : Array.Empty<ODataExplorerDropEdit>();
    if (drop.KeyColumns is not null)
      return DropKey(drop, syntax, drop.KeyColumns, schema, organization);
    // With an implicit select, a column dropped outside a select, filter or order-by option falls
    // back to the scope's $select, or creates one.
    var implicitSelect = drop.Column is not null && drop.UseImplicitSelect;
    // Table and implicit-select drops count a caret on an expand navigation name as being inside
    // that navigation's scope. Implicit-select and relationship drops also accept the caret just
    // after the name.
    DropScope scope = FindScope(
      syntax.Query,
      drop.Offset,
      queryEnd,
      drop.Column is null || implicitSelect,
      implicitSelect || drop.Relationship is not null);
    // This picks the option whose span, from its name through its value (or its name alone when it
    // has no value), contains the offset. When no option covers the offset, the default is left in
    // its place.
    ODataQueryOption option = scope.Options.FirstOrDefault(option =>
      drop.Offset >= option.Name.Start && drop.Offset <= (option.Value?.End ?? option.Name.End));
    if (drop.Column is not null)
      switch (option.Kind)
      {
        case ODataOptionKind.Select:
        case ODataOptionKind.Filter:
        case ODataOptionKind.OrderBy:
          break;
        default:
          if (!implicitSelect)
            return null;
          // This may also find no $select, which leaves the default here, so the switch below
          // takes its default branch and adds a new $select option.
          option = scope.Options.FirstOrDefault(option => option.Kind == ODataOptionKind.Select);
          break;
      }
    if (syntax.Path.Count == 0)
      return drop.Relationship is null ? null : Array.Empty<ODataExplorerDropEdit>();
    // Binding starts at the service root segment. A root at or past the end of the path means
    // there is no resource segment to bind.
    if (schema is null || organization is null || !ODataServiceRoot.TryLocate(
      syntax, text, organization, out int root, out _) ||
      root >= syntax.Path.Count)
      return Array.Empty<ODataExplorerDropEdit>();
    var binder = new ODataSchemaBinding(schema, text, null);
    // The URL path is bound first, then the expand segments leading to the scope, giving the
    // resource the drop lands in. A value from either bind call, a non-entity type, or an unknown
    // dragged entity set ends the drop with no edits.
    if (binder.BindPath(syntax, root, syntax.Path.Count, out var source).HasValue ||
      binder.BindSegments(scope.Path, 0, scope.Path.Length, ref source).HasValue ||
      source is not { } scopeResource ||
      schema.GetShape(scopeResource.Type) is not { IsEntity: true } shape ||
      !schema.TryGetResource(drop.EntitySet.AsSpan(), out var draggedTable))
      return Array.Empty<ODataExplorerDropEdit>();
    if (drop.Relationship is { } relationship)
      return DropRelationship(drop, relationship, syntax, root, scope, shape, draggedTable, binder, schema);
    if (drop.Column is null)
      return AddExpansion(text, scope, shape, draggedTable);
    if (option.Kind == ODataOptionKind.Filter)
      return AddFilterColumn(drop, syntax, root, option, shape, scopeResource, draggedTable, schema);
    // The dropped column must come from a type the scope's shape is assignable to. Ordering is
    // only allowed on collections.
    if (!schema.IsAssignableTo(shape.Name, draggedTable.Type) ||
      FindWireColumn(shape, drop.Column) is not { } name ||
      (option.Kind == ODataOptionKind.OrderBy && !scopeResource.IsCollection))
      return Array.Empty<ODataExplorerDropEdit>();
    switch (option.Kind)
    {
      case ODataOptionKind.Select:
      case ODataOptionKind.OrderBy:
        if (ContainsColumn(option, text, name))
          return Array.Empty<ODataExplorerDropEdit>();
        return new[] { AppendToList(text, option, name) };
      default:
        return new[] { AddOption(text, scope, "$select", name) };
    }
  }

  /// <summary>
  /// Adds alternate-key predicates to the last path segment, for example turning "accounts" into
  /// "accounts(name='{{name}}')" when WireName yields "name" for a string column.
  /// </summary>
  private static ODataExplorerDropEdit[] DropKey(
    ODataExplorerDrop drop,
    ODataUrlSyntax syntax,
    string[] keys,
    DataverseODataSchema schema,
    Uri organization)
  {
    if (keys.Length == 0 || schema is null || organization is null ||
      schema.GetKeyShape(drop.EntitySet) is not { } shape ||
      !ODataServiceRoot.TryLocate(syntax, drop.Target, organization, out int root, out _) ||
      root >= syntax.Path.Count)
      return Array.Empty<ODataExplorerDropEdit>();
    ODataPathSegment segment = syntax.Path[^1];
    int end = segment.Arguments?.End ?? segment.Name.End;
    // The caret must be on the last segment, and that segment may hold at most empty parentheses,
    // never existing key values.
    if (drop.Offset < segment.Name.Start || drop.Offset > end || segment.ArgumentExpressions is { Length: > 0 })
      return Array.Empty<ODataExplorerDropEdit>();
    // Only a segment that ends the path, directly before the end, "?" or "#", can take a key.
    ODataToken next = new ODataUrlLexer(drop.Target.AsSpan(), end).Next();
    switch (next.Kind)
    {
      case ODataTokenKind.End:
      case ODataTokenKind.Question:
      case ODataTokenKind.Fragment:
        var name = segment.Name.Slice(drop.Target);
        // A root segment must name the dragged entity set itself. A deeper segment must be a
        // collection navigation on a single-valued owner, targeting the key's entity type.
        if (root == syntax.Path.Count - 1
          ? !ODataUrlSyntax.TextEquals(name, drop.EntitySet)
          : new ODataSchemaBinding(schema, drop.Target, null).BindPath(syntax, root, syntax.Path.Count - 1, out var result).HasValue ||
            result is not { IsCollection: false, Type: var owner } ||
            schema.GetShape(owner) is not { } ownerShape ||
            !ODataSchemaBinding.TryFindNavigation(ownerShape.NavigationProperties, name, out var navigation) ||
            !navigation.IsCollection || navigation.TargetType != shape.Name)
          return Array.Empty<ODataExplorerDropEdit>();
        string[] predicates = new string[keys.Length];
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int i = 0; i < keys.Length; i++)
        {
          string key = keys[i];
          string wire = DataverseAlternateKeys.WireName(shape, key);
          // Two keys that map to the same wire name, or a wire name with no column, cancel the
          // whole drop and leave no half-built predicate behind.
          if (!seen.Add(wire) || ODataSchemaBinding.FindColumn(shape.Columns, wire.AsSpan()) is not { } column)
            return Array.Empty<ODataExplorerDropEdit>();
          // The "{{key}}" placeholder is quoted only for Edm.String columns, so a numeric key
          // gives wire={{key}} with no quotes.
          string value = "{{" + key + "}}";
          predicates[i] = wire + "=" + (column.Type == "Edm.String" ? "'" + value + "'" : value);
        }
        string text = string.Join(",", predicates);
        if (segment.Arguments is not { } span)
          return new[] { new ODataExplorerDropEdit(segment.Name.End, "(" + text + ")", "Alternate key") };
        var lexer = new ODataUrlLexer(drop.Target, span.Start);
        // Existing parentheses must be exactly an open token followed by a close token, and the
        // predicates are inserted between them.
        ODataToken open = lexer.Next(), close = lexer.Next();
        return open.Kind != ODataTokenKind.Open || close.Kind != ODataTokenKind.Close
          ? Array.Empty<ODataExplorerDropEdit>()
          : new[] { new ODataExplorerDropEdit(open.Span.End, text, "Alternate key") };
      default:
        return Array.Empty<ODataExplorerDropEdit>();
    }
  }

  /// <summary>
  /// Expands a dragged relationship from the scope's side, or with Navigate appends it as a path
  /// segment. Both the relationship's navigation property and its partner side are tried.
  /// </summary>
  private static ODataExplorerDropEdit[] DropRelationship(
    ODataExplorerDrop drop,
    ODataExplorerRelationship relationship,
    ODataUrlSyntax syntax,
    int root,
    DropScope scope,
    DataverseODataSchema.EntityShape shape,
    DataverseODataSchema.Resource source,
    ODataSchemaBinding binder,
    DataverseODataSchema schema)
  {
    int pathEnd = 0;
    if (drop.Navigate && !TryGetKeyedPathEnd(drop, syntax, root, binder, schema, out pathEnd))
      return Array.Empty<ODataExplorerDropEdit>();
    ODataQueryOption option = scope.Options.FirstOrDefault(item => item.Kind == ODataOptionKind.Expand);
    var edits = new List<ODataExplorerDropEdit>(2);
    // Labels are navigation names, so a name already added, as when both sides of a
    // self-referencing relationship resolve to it, is skipped.
    void add(string name)
    {
      if (edits.Exists(edit => edit.Label == name) ||
        !ODataSchemaBinding.TryFindNavigation(shape.NavigationProperties, name.AsSpan(), out var item))
        return;
      if (drop.Navigate)
      {
        edits.Add(new ODataExplorerDropEdit(pathEnd, "/" + item.Name, item.Name));
        return;
      }
      // When the navigation is already expanded, the edit inserts empty text at the existing
      // item's name, which places the caret there and adds nothing.
      foreach (ODataProjectionItem existing in option.Projection ?? System.Array.Empty<ODataProjectionItem>())
        if (existing.Path.Length != 0 && Matches(existing.Path[0].Name, drop.Target, item.Name))
        {
          edits.Add(new ODataExplorerDropEdit(existing.Path[0].Name.End, "", item.Name));
          return;
        }
      edits.Add(option.Kind == ODataOptionKind.Expand
        ? AppendToList(drop.Target, option, item.Name)
        : AddOption(drop.Target, scope, "$expand", item.Name));
    }
    // The source parameter holds the dragged table here, so the relationship's own property
    // applies when the scope's shape is assignable to the dragged table.
    if (schema.IsAssignableTo(shape.Name, source.Type))
      add(relationship.NavigationProperty);
    // The partner table is qualified with the dragged type's namespace. For example
    // "Microsoft.Dynamics.CRM.account" and "contact" give "Microsoft.Dynamics.CRM.contact". A type
    // with no dot gets no prefix, since LastIndexOf returns -1.
    if (relationship is { PartnerTable: { Length: > 0 } table,
      PartnerNavigationProperty: { Length: > 0 } partner } &&
      schema.IsAssignableTo(shape.Name, source.Type[..(source.Type.LastIndexOf('.') + 1)] + table))
      add(partner);
    return edits.ToArray();
  }

  /// <summary>
  /// Succeeds only when the URL ends with a keyed single entity from a collection, such as
  /// "accounts(guid)", and returns the position just after the closing parenthesis, where
  /// "/navigation" is appended.
  /// </summary>
  private static bool TryGetKeyedPathEnd(
    ODataExplorerDrop drop,
    ODataUrlSyntax syntax,
    int root,
    ODataSchemaBinding binder,
    DataverseODataSchema schema,
    out int end)
  {
    end = 0;
    ODataPathSegment segment = syntax.Path[^1];
    if (segment.Arguments is not { } arguments ||
      segment.ArgumentExpressions is not { Length: > 0 } ||
      drop.Offset < syntax.Path[root].Name.Start ||
      drop.Offset > arguments.End)
      return false;
    var wire = arguments.Slice(drop.Target);
    // The argument text must really close, either with ")" or its percent-encoded form "%29".
    if (!wire.EndsWith(")".AsSpan(), StringComparison.Ordinal) &&
      !wire.EndsWith("%29".AsSpan(), StringComparison.Ordinal))
      return false;
    var lexer = new ODataUrlLexer(drop.Target.AsSpan(), arguments.End);
    if (lexer.Next().Kind is not (ODataTokenKind.End or ODataTokenKind.Question or ODataTokenKind.Fragment))
      return false;
    var name = segment.Name.Slice(drop.Target);
    bool collection;
    if (root == syntax.Path.Count - 1)
      collection = schema.TryGetResource(name, out var enclosing) && enclosing.IsCollection;
    else
      collection = !binder.BindPath(
        syntax,
        root,
        syntax.Path.Count - 1,
        out var result).HasValue &&
        result is { IsCollection: false, Type: var ownerType } &&
        schema.GetShape(ownerType) is { } owner &&
        ODataSchemaBinding.TryFindNavigation(owner.NavigationProperties, name, out var navigation) &&
        navigation.IsCollection;
    if (!collection)
      return false;
    end = arguments.End;
    return true;
  }

  /// <summary>
  /// Path lists the expand segments leading from the top-level query into the scope, and End is
  /// where new options go. NeedsGroup marks a navigation with no parentheses yet, so new options
  /// need "(...)" around them.
  /// </summary>
  private readonly record struct DropScope(IReadOnlyList<ODataQueryOption> Options, ODataPathSegment[] Path, int End, bool NeedsGroup = false);

  private static DropScope FindScope(
    IReadOnlyList<ODataQueryOption> query,
    int offset,
    int end,
    bool onNavigation,
    bool includeNavigationEnd)
  {
    // The first expand item whose navigation or nested group holds the offset wins. Groups are
    // searched recursively, and each level's path is put in front of the nested path.
    foreach (ODataQueryOption option in query)
      if (option.Kind == ODataOptionKind.Expand && option.Projection is { } items)
        foreach (ODataProjectionItem item in items)
          if (item.Path.Length != 0)
          {
            int pathEnd = item.Path[^1].Name.End;
            bool expensiveNavigation = onNavigation &&
              item.Path[0].Name.Start <= offset &&
              (offset < pathEnd || includeNavigationEnd && offset == pathEnd);
            if (item.Group is { } group)
            {
              if (expensiveNavigation || group.Span.ContainsCaret(offset))
              {
                var nested = FindScope(group.Options, offset, group.Span.End, onNavigation, includeNavigationEnd);
                return nested with
                {
                  Path = item.Path.Concat(nested.Path).ToArray()
                };
              }
            }
            else if (expensiveNavigation)
              return new DropScope(Array.Empty<ODataQueryOption>(), item.Path, item.Path[^1].Name.End, true);
          }
    // When the offset is inside no expand item, the scope is the top-level query, ending at the
    // query end.
    return new DropScope(query, Array.Empty<ODataPathSegment>(), end);
  }

  /// <summary>
  /// A lookup column is exposed under the "_x_value" form, so "parentcustomerid" falls back to
  /// "_parentcustomerid_value".
  /// </summary>
  private static string FindWireColumn(DataverseODataSchema.EntityShape shape, string logicalName) =>
    ODataSchemaBinding.FindColumn(shape.Columns, logicalName.AsSpan())?.Name ??
    ODataSchemaBinding.FindColumn(shape.Columns, string.Concat("_", logicalName, "_value").AsSpan())?.Name;

  private static ODataExplorerDropEdit[] AddFilterColumn(
    ODataExplorerDrop drop,
    ODataUrlSyntax syntax,
    int root,
    ODataQueryOption option,
    DataverseODataSchema.EntityShape shape,
    DataverseODataSchema.Resource target,
    DataverseODataSchema.Resource draggedTable,
    DataverseODataSchema schema)
  {
    if (!target.IsCollection)
      return Array.Empty<ODataExplorerDropEdit>();
    // A bare "$filter" with no "=" gets "=name" appended right after the option name.
    if (option.Value is not { } value)
    {
      if (!schema.IsAssignableTo(shape.Name, draggedTable.Type) ||
        FindWireColumn(shape, drop.Column!) is not { } emptyName)
        return Array.Empty<ODataExplorerDropEdit>();
      return new[] { new ODataExplorerDropEdit(option.Name.End, "=" + emptyName, emptyName) };
    }
    // A drop just before an empty or blank filter value is moved to the start of that value.
    int offset = drop.Offset < value.Start && value.Slice(drop.Target).Trim().IsEmpty
      ? value.Start
      : drop.Offset;
    if (ODataFilterCompletion.Find(syntax, drop.Target, root, offset) is not { } completion)
      return Array.Empty<ODataExplorerDropEdit>();
    string name = null;
    // A column name is accepted only where completion offers a zero-width span at the offset,
    // meaning a new identifier may start there, and only for an owner type assignable to the
    // dragged table.
    completion.GetItems(schema, drop.Target, offset, null, (owner, span) =>
    {
      if (span.Start == offset && span.End == offset &&
        schema.IsAssignableTo(owner.Name, draggedTable.Type))
        name = FindWireColumn(owner, drop.Column!);
    });
    if (name is null)
      return Array.Empty<ODataExplorerDropEdit>();
    // Lexing up to the offset finds the token before the caret. If a word ends exactly there, as
    // in "statecode eq 0 and|", a space is added so the words do not run together.
    var lexer = new ODataUrlLexer(drop.Target.AsSpan(0, offset), value.Start);
    ODataToken previous = default;
    for (ODataToken token = lexer.Next(); token.Kind != ODataTokenKind.End; token = lexer.Next())
      previous = token;
    bool adjacent = previous.Kind == ODataTokenKind.Word && previous.Span.End == offset;
    return new[] { new ODataExplorerDropEdit(offset, adjacent ? " " + name : name, name) };
  }

  /// <summary>
  /// For a select, only single-segment items count. For an order-by, the path head of each sort
  /// expression counts. When the option has neither list, the column is not found.
  /// </summary>
  private static bool ContainsColumn(ODataQueryOption option, string text, string name) =>
    option.Projection?.Any(item => item.Path is [{ } segment] && Matches(segment.Name, text, name)) ??
    option.Expressions?.Any(item =>
    {
      var sortExpression = ODataOrderByCompletion.SortExpression(item, text);
      return sortExpression.Kind == ODataExpressionKind.Name &&
        Matches(sortExpression.Head, text, name);
    }) ?? false;

  /// <summary>
  /// Adds one edit for each navigation property targeting the dragged table that is not yet
  /// expanded, in ordinal name order, so a table reachable through two lookups gives two edits.
  /// </summary>
  private static ODataExplorerDropEdit[] AddExpansion(
    string text,
    DropScope scope,
    DataverseODataSchema.EntityShape shape,
    DataverseODataSchema.Resource draggedTable)
  {
    ODataQueryOption option = scope.Options.FirstOrDefault(item => item.Kind == ODataOptionKind.Expand);
    return shape.NavigationProperties
      .Where(item => item.TargetType == draggedTable.Type &&
        !(option.Projection?.Any(existing =>
          existing.Path.Length != 0 && Matches(existing.Path[0].Name, text, item.Name)) ?? false))
      .OrderBy(item => item.Name, StringComparer.Ordinal)
      .Select(item => option.Kind == ODataOptionKind.Expand
        ? AppendToList(text, option, item.Name)
        : AddOption(text, scope, "$expand", item.Name))
      .ToArray();
  }

  private static ODataExplorerDropEdit AddOption(string text, DropScope scope, string option, string name)
  {
    string fragment = option + "=" + name;
    if (scope.NeedsGroup)
      return new ODataExplorerDropEdit(scope.End, "(" + fragment + ")", name);
    bool nested = scope.Path.Length != 0;
    int insertion = scope.End;
    // Trailing whitespace is skipped so that the new option attaches directly to the last
    // non-blank character.
    while (insertion > 0 && char.IsWhiteSpace(text[insertion - 1]))
      insertion--;
    // A nested group uses ";" between options and the top level uses "&". For example
    // "accounts?$top=5" gets "&$select=name". If the last option's name is blank, as after a
    // trailing "&", the existing separator is reused.
    string separator = scope.Options.Count == 0
      ? (nested ? "" : "?")
      : scope.Options[^1].Name.Slice(text).Trim().IsEmpty ? "" : (nested ? ";" : "&");
    return new ODataExplorerDropEdit(insertion, separator + fragment, name);
  }

  private static ODataExplorerDropEdit AppendToList(string text, ODataQueryOption option, string name)
  {
    if (option.Value is not { } span)
      return new ODataExplorerDropEdit(option.Name.End, "=" + name, name);
    // Lexing only the value finds its last token. The insertion goes after that token, and a comma
    // is added unless the value is empty or already ends in a comma, so "name," gets just
    // "accountid".
    var lexer = new ODataUrlLexer(text.AsSpan(0, span.End), span.Start);
    int last = span.Start;
    ODataTokenKind previous = ODataTokenKind.End;
    for (ODataToken token = lexer.Next(); token.Kind != ODataTokenKind.End; token = lexer.Next())
    {
      last = token.Span.End;
      previous = token.Kind;
    }
    string fragment = previous switch
    {
      ODataTokenKind.End or ODataTokenKind.Comma => name,
      _ => "," + name
    };
    return new ODataExplorerDropEdit(last, fragment, name);
  }

  /// <summary>
  /// The comparison ignores case, and percent-encoded names are compared again after decoding.
  /// </summary>
  private static bool Matches(UrlSpan span, string text, string name) =>
    span.Slice(text).Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase) ||
      (span.Slice(text).Contains('%') &&
        string.Equals(Uri.UnescapeDataString(span.Slice(text).ToString()), name, StringComparison.OrdinalIgnoreCase));

  private static int FindQueryEnd(string text)
  {
    var lexer = new ODataUrlLexer(text.AsSpan(), 0);
    // The loop relies on the lexer always reaching an End token, and returns where the fragment or
    // the text begins.
    for (ODataToken token = lexer.Next(); ; token = lexer.Next())
      if (token.Kind is ODataTokenKind.End or ODataTokenKind.Fragment)
        return token.Span.Start;
  }
}
