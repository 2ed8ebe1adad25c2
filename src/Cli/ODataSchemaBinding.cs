/*
 * Checks an already-parsed OData URL against Dataverse schema metadata and returns the first error
 * as a message tied to a span of the URL, or null. FindError binds the leading path segment
 * (entity set, singleton or operation import), then walks the later segments through BindSegment
 * while tracking a resource, which is a type name plus a collection flag. The final resource
 * becomes the scope for the query options. BindOptions sends $select/$expand paths through the
 * same BindSegment, recurses into nested option groups, and binds $filter/$orderby expressions
 * with BindExpression. Whenever a resource becomes unknown (null), checking stops without an
 * error, so unresolved types, template segments containing "{{" and $compute/$apply levels are
 * accepted. Names are sliced from the shared URL text and percent-decoded, and column and
 * navigation lookups are binary searches over ordinal-sorted arrays.
 */
using System.Globalization;
using System.Text.Json;

namespace BraneNia.Cli;

/// <summary>
/// Binds the syntactic OData URL model to checked-in Dataverse metadata, reference trees, and inferred shapes.
/// </summary>
internal readonly struct ODataSchemaBinding
{
   private readonly DataverseODataSchema _schema;
   /// <summary>
   /// Full URL text. Every UrlSpan in the syntax is sliced from this string by Name, so the spans
   /// must index into it.
   /// </summary>
   private readonly string _text;
   /// <summary>
   /// Optional callback, given the current resource and the segment's name span whenever
   /// BindSegment meets a resource that has a known entity shape. It runs before the segment is
   /// classified, and nothing happens when it is null.
   /// </summary>
   private readonly Action<DataverseODataSchema.Resource, UrlSpan>? _visitMember;

   /// <summary>
   /// Initializes a binding for one schema and URL text.
   /// </summary>
   public ODataSchemaBinding(DataverseODataSchema schema, string text, Action<DataverseODataSchema.Resource, UrlSpan>? visitMember = null)
   {
      _schema = schema;
      _text = text;
      _visitMember = visitMember;
   }

   /// <summary>
   /// Returns the first path or query binding error in an analyzed URL.
   /// </summary>
   public ODataUrlError? FindError(ODataUrlSyntax syntax, int resourceIndex)
   {
      // The path covers segments from resourceIndex to the end, and a path error takes precedence
      // over any query error.
      if (BindPath(syntax, resourceIndex, syntax.Path.Count, out DataverseODataSchema.Resource? resource) is ODataUrlError pathError)
         return pathError;

      // A null resource means binding stopped early (dynamic, $-prefixed or unknown type), so
      // there is no scope to check the query options against.
      if (resource is not DataverseODataSchema.Resource bound)
         return null;

      // Depth starts at 0 and is increased by nested option groups and expressions.
      return BindOptions(bound, syntax.Query, 0);
   }

   /// <summary>
   /// Validates a syntactic path prefix and returns the resource result when segments are independently known.
   /// </summary>
   public ODataUrlError? BindPath(ODataUrlSyntax syntax, int resourceIndex, int end, out DataverseODataSchema.Resource? resource)
   {
      // Set first so every early return reports an unknown resource.
      resource = null;
      if (end <= resourceIndex)
         return null;

      ODataPathSegment segment = syntax.Path[resourceIndex];
      ReadOnlySpan<char> name = Name(segment.Name);
      // First segments starting with $ (such as $metadata) and template text are not looked up;
      // they give an unknown resource and no error.
      if (name.IsEmpty || name[0] == '$' || IsDynamic(name))
         return null;

      // Entity sets and singletons win; operation imports are only tried when no resource has this
      // name.
      if (_schema.TryGetResource(name, out DataverseODataSchema.Resource staticResource))
      {
         if (BindKey(segment, ref staticResource) is ODataUrlError error)
            return error;
         resource = staticResource;
      }
      else
      {
         DataverseODataSchema.Operation[] imports = _schema.GetOperations(name, serviceRoot: true);
         // A dotted name that exists only as a bound operation gets the "cannot be called at the
         // service root" message; any other miss is reported as unknown.
         if (imports.Length == 0)
            return Error(segment.Name, name.IndexOf('.') >= 0 && _schema.GetOperations(name, serviceRoot: false).Length > 0 ? "This operation cannot be called at the service root." : "Unknown entity set, singleton, or operation import.");
         if (BindOperation(segment, imports, null, out resource) is ODataUrlError error)
            return error;
      }

      // The remaining segments continue from the bound resource, and the ref parameter carries the
      // final resource back out.
      return BindSegments(syntax.Path, resourceIndex + 1, end, ref resource);
   }

   /// <summary>
   /// Validates syntactic path suffixes after the known resource prefix.
   /// </summary>
   public ODataUrlError? BindSegments(IReadOnlyList<ODataPathSegment> segments, int start, int end, ref DataverseODataSchema.Resource? resource)
   {
      // Shared across the loop so BindSegment can reject two consecutive type casts; any non-cast
      // segment clears it.
      bool cast = false;
      for (int i = start; i < end; i++)
      {
         // Once a segment yields an unknown resource, later segments are not checked.
         if (resource is not DataverseODataSchema.Resource current)
            return null;
         if (BindSegment(current, segments[i], ref cast, out resource) is ODataUrlError error)
            return error;
      }

      return null;
   }

   private ODataUrlError? BindSegment(DataverseODataSchema.Resource current, ODataPathSegment segment, ref bool cast, out DataverseODataSchema.Resource? result)
   {
      result = null;
      ReadOnlySpan<char> name = Name(segment.Name);
      // Empty or template names give an unknown result without an error.
      if (name.IsEmpty || IsDynamic(name))
         return null;

      // Null for types without an entity shape, such as Edm primitives.
      DataverseODataSchema.EntityShape? shape = _schema.GetShape(current.Type);
      if (shape is not null)
         _visitMember?.Invoke(current, segment.Name);

      // $value is accepted on a single value that is either an entity with a media stream, an Edm
      // primitive other than Edm.Stream, or a non-Edm type with no known shape. For example
      // ("Edm.String", false) passes, while ("Edm.Stream", false), an entity without a stream, and
      // ("Edm.Int32", true) all fail. The result stays null, so later segments go unchecked.
      if (name.SequenceEqual("$value"))
         return (shape?.HasStream == true || (shape is null && current.Type.StartsWith("Edm.", StringComparison.Ordinal) && current.Type != "Edm.Stream")) && !current.IsCollection
            ? null
            : shape is null && !current.IsCollection && !current.Type.StartsWith("Edm.", StringComparison.Ordinal)
                ? null
                : Error(segment.Name, "$value requires a primitive property or an entity with a media stream.");
      // $count and $ref are accepted with a null result, which ends the binding of later segments.
      if (name.SequenceEqual("$count") || name.SequenceEqual("$ref"))
         return null;
      // Any other $-prefixed segment is also accepted without a check.
      if (name[0] == '$')
         return null;

      // A dotted name is tried first as a type cast to a known shape, then as a bound operation;
      // if it is neither, it falls through to the property lookup below.
      if (name.IndexOf('.') is >= 0)
      {
         if (_schema.TryGetShape(name, out DataverseODataSchema.EntityShape? castShape) && castShape is not null)
         {
            // A cast fails when the previous segment was already a cast, or when IsAssignableTo
            // rejects the target for the current type. The cast keeps the current cardinality.
            if (cast || !_schema.IsAssignableTo(castShape.Name, current.Type))
               return Error(segment.Name, "This type cast is invalid for the preceding resource.");

            DataverseODataSchema.Resource castedResource = new(castShape.Name, current.IsCollection);
            if (BindKey(segment, ref castedResource) is ODataUrlError error)
               return error;
            // Marks the cast so that an immediately following second cast is rejected.
            cast = true;
            result = castedResource;
            return null;
         }

         DataverseODataSchema.Operation[] bound = _schema.GetOperations(name, serviceRoot: false);
         if (bound.Length > 0)
         {
            cast = false;
            return BindOperation(segment, bound, current, out result);
         }
      }
      else if (_schema.GetOperations(name, serviceRoot: true).Length > 0)
         return Error(segment.Name, "An operation import can only be called at the service root.");

      cast = false;
      // Without a shape, a property name cannot be checked, so the result is unknown.
      if (shape is null)
         return null;

      // Navigation properties are searched before columns.
      if (TryFindNavigation(shape.NavigationProperties, name, out DataverseODataSchema.NavigationProperty navigation))
      {
         DataverseODataSchema.Resource target = new(navigation.TargetType, navigation.IsCollection);
         if (BindKey(segment, ref target) is ODataUrlError error)
            return error;
         result = target;
         return null;
      }

      if (FindColumn(shape.Columns, name) is DataverseODataSchema.Column column)
      {
         // A column type written as Collection(...) yields a collection resource through
         // ParseType.
         result = ParseType(column.Type);
         return null;
      }

      // Open types accept unknown names as dynamic properties, with an unknown result.
      return shape.Open ? null : Error(segment.Name, "Unknown property, navigation property, or bound operation.");
   }

   /// <summary>
   /// Parentheses on a non-operation segment are a key. A key turns a collection into a single
   /// entity, and argument values are checked only when the shape is an entity and parsed
   /// expressions exist.
   /// </summary>
   private ODataUrlError? BindKey(ODataPathSegment segment, ref DataverseODataSchema.Resource resource)
   {
      if (segment.Arguments is not UrlSpan arguments)
         return null;
      if (!resource.IsCollection)
         return Error(arguments, "A key can only be applied to an entity collection.");

      // Narrowed before the shape checks, so even an unshaped type becomes single-valued after a
      // key.
      resource = resource with { IsCollection = false };
      DataverseODataSchema.EntityShape? shape = _schema.GetShape(resource.Type);
      if (shape is not { IsEntity: true } || segment.ArgumentExpressions is not { Length: > 0 } expressions)
         return null;

      foreach (ODataExpression argument in expressions)
      {
         ODataExpression? value = argument;
         // A null type means any literal value is accepted.
         string? type = null;
         // For a named key such as (accountnumber='A1'), the name is mapped through key aliases to
         // the metadata key name, then its column type is looked up. An unknown name is an error
         // unless the shape is open or the name is template text.
         if (argument.Kind == ODataExpressionKind.NamedArgument && argument.Left is { } key && argument.Right is { } assigned)
         {
            ReadOnlySpan<char> keyName = Name(key.Head);
            foreach (DataverseODataSchema.Key metadataKey in shape.Keys)
            {
               if (keyName.SequenceEqual(metadataKey.Alias))
               {
                  keyName = metadataKey.Name;
                  break;
               }
            }

            type = FindColumn(shape.Columns, keyName)?.Type;
            if (type is null && !shape.Open && !IsDynamic(keyName))
               return Error(key.Span, "Unknown key property.");
            value = assigned;
         }
         else if (shape.Keys is { Length: 1 } positionalKeys && FindColumn(shape.Columns, positionalKeys[0].Name) is DataverseODataSchema.Column positionalColumn)
            type = positionalColumn.Type;

         // A positional value gets a type only when the shape has exactly one key and that key's
         // column is found.
         ReadOnlySpan<char> text = Name(value.Span);
         switch (value.Kind)
         {
            case ODataExpressionKind.Placeholder or ODataExpressionKind.Missing:
               break;
            // Parameter aliases starting with @ and template text pass whatever the key type.
            case var _ when (text.StartsWith("@") || IsDynamic(text)):
               break;
            // A literal passes when its type is unknown or it matches; for example 'abc' against
            // an Edm.Int32 key fails with "Expected a key literal of type Edm.Int32.", and any
            // non-literal also fails.
            case ODataExpressionKind.Literal when type is null || MatchesKeyType(text, type):
               break;
            default:
               return Error(value.Span, type is null ? "Expected a key literal or parameter alias." : $"Expected a key literal of type {type}.");
         }
      }

      return null;
   }

   /// <summary>
   /// Candidates are filtered in stages: receiver, then call form, then parameter names. The flags
   /// record the furthest stage any candidate reached, and that decides which error is reported.
   /// </summary>
   private ODataUrlError? BindOperation(ODataPathSegment segment, DataverseODataSchema.Operation[] candidates, DataverseODataSchema.Resource? binding, out DataverseODataSchema.Resource? result)
   {
      result = null;
      bool matchesReceiver = false, matchesForm = false, matched = false;
      foreach (DataverseODataSchema.Operation candidate in candidates)
      {
         if (!_schema.MatchesReceiver(candidate, binding))
            continue;

         matchesReceiver = true;
         // Functions require parentheses and actions must not have them.
         if (candidate.IsFunction != (segment.Arguments is not null))
            continue;

         matchesForm = true;
         // Missing argument expressions count as an empty list, which every function accepts.
         if (candidate.IsFunction && !MatchesParameters(candidate.Parameters, segment.ArgumentExpressions ?? []))
            continue;

         // If two overloads match but have different result resources, the result becomes unknown
         // and no error is reported.
         if (matched && result != candidate.Result)
         {
            result = null;
            return null;
         }

         result = candidate.Result;
         matched = true;
      }

      if (matched)
         return null;
      if (!matchesReceiver)
         return Error(segment.Name, "This operation is not bound to the preceding resource type or cardinality.");
      if (!matchesForm)
         return Error(segment.Name, segment.Arguments is not null ? "Action parameters belong in the request body." : "A function call requires parentheses.");
      // The error points at the arguments when they are present, and at the name otherwise.
      return Error(segment.Arguments ?? segment.Name, "No function overload matches these parameter names.");
   }

   /// <summary>
   /// Only named arguments are checked: each one must name a parameter, but parameters may be left
   /// out. With parameters [a, b], (a=1) passes and (c=1) fails; positional arguments are ignored.
   /// </summary>
   private bool MatchesParameters(DataverseODataSchema.Parameter[] parameters, ODataExpression[] arguments)
   {
      foreach (ODataExpression argument in arguments)
         if (argument is { Kind: ODataExpressionKind.NamedArgument, Left: ODataExpression key })
         {
            ReadOnlySpan<char> name = Name(key.Head);
            bool found = false;
            foreach (DataverseODataSchema.Parameter parameter in parameters)
               if (name.SequenceEqual(parameter.Name))
               {
                  found = true;
                  break;
               }

            if (!found)
               return false;
         }

      return true;
   }

   private ODataUrlError? BindOptions(DataverseODataSchema.Resource resource, IReadOnlyList<ODataQueryOption> options, int depth)
   {
      // Past 64 levels of nesting, checking stops without an error.
      if (depth >= 64)
         return null;
      // $compute or $apply can introduce names that are not in the metadata, so a level that has
      // either one is skipped entirely.
      for (int i = 0; i < options.Count; i++)
         if (options[i].Kind is ODataOptionKind.Compute or ODataOptionKind.Apply)
            return null;

      for (int o = 0; o < options.Count; o++)
      {
         ODataQueryOption option = options[o];
         if (option.Kind == ODataOptionKind.OrderBy && !resource.IsCollection)
            return Error(option.Name, "$orderby requires a collection of rows.");
         // Each projection item's path is bound from the option's resource, segment by segment.
         if (option.Projection is ODataProjectionItem[] projection)
         {
            foreach (ODataProjectionItem item in projection)
            {
               // current holds the latest bound result, and leaf holds the resource that the last
               // segment was bound against.
               DataverseODataSchema.Resource? current = resource;
               DataverseODataSchema.Resource leaf = resource;
               bool cast = false;
               foreach (ODataPathSegment segment in item.Path)
               {
                  if (current is not DataverseODataSchema.Resource target)
                     break;
                  leaf = target;
                  ReadOnlySpan<char> segmentName = Name(segment.Name);
                  // A wildcard ends the item, and the null result keeps any nested group from
                  // being bound.
                  if (segmentName.SequenceEqual("*"))
                  {
                     current = null;
                     break;
                  }
                  if (BindSegment(target, segment, ref cast, out current) is ODataUrlError error)
                     return error;
               }

               // An $expand whose last segment names a column of leaf's shape is an error; for
               // example $expand=name on an entity with a string column name.
               if (item.Path.Length > 0 && option.Kind == ODataOptionKind.Expand && current is not null && _schema.GetShape(leaf.Type) is { } leafShape)
               {
                  DataverseODataSchema.Column[] columns = leafShape.Columns;
                  ODataPathSegment[] path = item.Path;
                  if (FindColumn(columns, Name(path[path.Length - 1].Name)) is not null)
                  {
                     return Error(path[path.Length - 1].Name, "$expand requires a navigation property.");
                  }
               }

               if (item.Group is { IsClosed: true } group)
               {
                  // For a path ending in $count or $ref the result is null, so nested options are
                  // scoped to leaf instead.
                  DataverseODataSchema.Resource? child = item.Path.Length > 0 && Name(item.Path[item.Path.Length - 1].Name) is var terminal
                     && (terminal.SequenceEqual("$count") || terminal.SequenceEqual("$ref"))
                     ? leaf
                     : current;
                  if (child is DataverseODataSchema.Resource target && BindOptions(target, group.Options, depth + 1) is ODataUrlError error)
                     return error;
               }
            }
         }
         else if (option.Kind is ODataOptionKind.Filter or ODataOptionKind.OrderBy)
            if (option.Expressions is ODataExpression[] expressions)
               foreach (ODataExpression expression in expressions)
               {
                  // Filter and order expressions are evaluated per row, so the scope is made
                  // single-valued; $it then refers to one row.
                  DataverseODataSchema.Resource orderedResource = resource;
                  orderedResource = orderedResource with { IsCollection = false };
                  if (BindExpression(orderedResource, expression, depth + 1, out _) is ODataUrlError error)
                     return error;
               }
      }

      return null;
   }

   /// <summary>
   /// Binds a metadata-validated expression as a singleton value in the supplied resource scope.
   /// </summary>
   public ODataUrlError? BindExpression(DataverseODataSchema.Resource resource, ODataExpression expression, out DataverseODataSchema.Resource? result) =>
      BindExpression(resource, expression, 0, out result);

   /// <summary>
   /// The out result carries the resource that a name or member produces, so member chains can
   /// continue; operators and literals produce null.
   /// </summary>
   private ODataUrlError? BindExpression(DataverseODataSchema.Resource resource, ODataExpression expression, int depth, out DataverseODataSchema.Resource? result)
   {
      result = null;
      if (depth >= 64)
         return null;

      ReadOnlySpan<char> name = Name(expression.Head);
      if (expression.Kind == ODataExpressionKind.Name)
      {
         if (name.SequenceEqual("$it") || name.SequenceEqual("$this"))
         { result = resource; return null; }
         // Other $ names, @ aliases and template text are skipped without a result.
         if (name.IsEmpty || name[0] == '$' || name[0] == '@' || IsDynamic(name))
            return null;
         return BindExpressionMember(resource, expression, out result);
      }

      if (expression is { Kind: ODataExpressionKind.Member, Left: ODataExpression target, Right: ODataExpression member })
      {
         if (BindExpression(resource, target, depth + 1, out DataverseODataSchema.Resource? receiver) is ODataUrlError error)
            return error;
         // Member access continues only when the left side produced a resource. For example,
         // primarycontactid/fullname binds primarycontactid to its navigation target, then binds
         // fullname on that target.
         if (receiver is DataverseODataSchema.Resource receivedResource && member.Kind is ODataExpressionKind.Name or ODataExpressionKind.Call)
            return BindExpressionMember(receivedResource, member, out result);
         return null;
      }

      if (expression.Kind == ODataExpressionKind.Call)
      {
         // Canonical functions such as contains and now are not metadata members. Qualified calls below are.
         if (name.IndexOf('.') >= 0)
         {
            return BindExpressionMember(resource, expression, out result);
         }
         else if (name.SequenceEqual("all") || name.SequenceEqual("any") || name.SequenceEqual("cast") || name.SequenceEqual("isof"))
            return null;
      }

      // For other operators and unqualified calls, children are bound in the same scope and their
      // results are dropped. The first error wins, in the order left, right, items. Lambda calls
      // and cast/isof were returned above, so their arguments are never bound here.
      if (expression.Left is { } left && BindExpression(resource, left, depth + 1, out _) is ODataUrlError leftError)
         return leftError;
      if (expression.Right is { } right && BindExpression(resource, right, depth + 1, out _) is ODataUrlError rightError)
         return rightError;
      if (expression.Items is { } items)
         foreach (ODataExpression child in items)
            if (BindExpression(resource, child, depth + 1, out _) is ODataUrlError childError)
               return childError;
      return null;
   }

   /// <summary>
   /// Binds a single member reference or bound-function call found inside a query expression.
   /// </summary>
   public ODataUrlError? BindExpressionMember(DataverseODataSchema.Resource resource, ODataExpression expression, out DataverseODataSchema.Resource? result)
   {
      result = null;
      ReadOnlySpan<char> name = Name(expression.Head);
      // A call is bound only when it is dotted and some operation with that name has a binding;
      // otherwise it is accepted as is.
      if (expression.Kind == ODataExpressionKind.Call && (name.IndexOf('.') < 0 || !Array.Exists(_schema.GetOperations(name, false), operation => operation.Binding.HasValue)))
         return null;

      bool cast = false;
      DataverseODataSchema.Resource bindingResource = resource;
      // Calls get an argument span from the end of the name to the end of the expression, so
      // BindSegment treats them as functions; plain names get no arguments.
      UrlSpan? arguments = expression.Kind == ODataExpressionKind.Call ? new UrlSpan(expression.Head.End, expression.Span.End) : null;
      // The expression is rewritten as a path segment with a fresh cast flag, so the path rules
      // apply unchanged.
      return BindSegment(bindingResource, new ODataPathSegment(expression.Head, arguments, expression.Items), ref cast, out result);
   }

   private ReadOnlySpan<char> Name(UrlSpan span)
   {
      ReadOnlySpan<char> raw = span.Slice(_text);
      // Only names containing % are decoded; lookups then compare against the decoded text.
      return raw.IndexOf('%') >= 0 ? Uri.UnescapeDataString(raw.ToString()).AsSpan() : raw;
   }
   /// <summary>
   /// A "{{" marks template text that cannot be checked against metadata.
   /// </summary>
   private static bool IsDynamic(ReadOnlySpan<char> name) => name.Contains("{{", StringComparison.Ordinal);

   /// <summary>
   /// Strips the 11-character "Collection(" prefix and the closing parenthesis; for example
   /// "Collection(Edm.String)" becomes ("Edm.String", true).
   /// </summary>
   private static DataverseODataSchema.Resource ParseType(string type) =>
      type.StartsWith("Collection(", StringComparison.Ordinal) && type.EndsWith(')')
         ? new(type[11..^1], true)
         : new(type, false);

   private static ODataUrlError Error(UrlSpan span, string message) => new(span, message);

   /// <summary>
   /// Only these key types are checked and every other type is accepted. Strings only need a
   /// leading quote, Guids use the hyphenated "D" form, booleans must be lowercase, and integers
   /// parse as signed invariant decimals, with overflow failing.
   /// </summary>
   private static bool MatchesKeyType(ReadOnlySpan<char> value, string type) => type switch
   {
      "Edm.String" => value.StartsWith("'"),
      "Edm.Guid" => Guid.TryParseExact(value, "D", out _),
      "Edm.Boolean" => value.SequenceEqual("false") || value.SequenceEqual("true"),
      "Edm.Int32" => int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
      "Edm.Int64" => long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
      _ => true,
   };

   /// <summary>
   /// Binary search by name that compares characters ordinally and is case-sensitive, so columns
   /// must be sorted in that same order or matches can be missed.
   /// </summary>
   internal static DataverseODataSchema.Column? FindColumn(DataverseODataSchema.Column[] columns, ReadOnlySpan<char> name)
   {
      for (int low = 0, high = columns.Length - 1; low <= high;)
      {
         int probe = (low + high) / 2;
         int comparison = name.SequenceCompareTo(columns[probe].Name.AsSpan());
         if (comparison == 0)
            return columns[probe];
         if (comparison < 0)
            high = probe - 1;
         else
            low = probe + 1;
      }

      return null;
   }

   internal static bool TryFindNavigation(DataverseODataSchema.NavigationProperty[] properties, ReadOnlySpan<char> name, out DataverseODataSchema.NavigationProperty property)
   {
      // The metadata files are ordinal-sorted, so member ownership checks use O(log n) comparisons.
      for (int low = 0, high = properties.Length - 1; low <= high;)
      {
         int probe = (low + high) / 2;
         int comparison = name.SequenceCompareTo(properties[probe].Name.AsSpan());
         if (comparison == 0)
         {
            property = properties[probe];
            return true;
         }

         if (comparison < 0)
            high = probe - 1;
         else
            low = probe + 1;
      }

      // Not found gives the default property together with false.
      property = default;
      return false;
   }
}
