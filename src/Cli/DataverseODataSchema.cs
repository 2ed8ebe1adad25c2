/*
 * Reads OData CSDL metadata from a stream into an immutable, lookup-oriented schema of entity
 * sets, singletons, entity and complex types, operations and enums. ReadAsync makes one forward
 * pass with XmlReader, collecting raw declarations in mutable records, then qualifies
 * alias-prefixed type names and flattens each type's inheritance chain into an EntityShape. The
 * private constructor freezes those maps with ordinal comparison. The query methods then answer
 * lookups by string or span, expanding a leading schema alias where needed, and walk BaseType
 * chains to decide assignability.
 */
using System.Collections.Frozen;
using System.Xml;

namespace BraneNia.Cli;

/// <summary>
/// Structural CSDL model: entity sets, types, keys, navigation properties, operations and enums.
/// </summary>
internal sealed class DataverseODataSchema
{
    /// <summary>
    /// Only elements in this namespace are examined, so wrapper elements in other namespaces are
    /// passed over while their EDM children are still read.
    /// </summary>
    private const string Edm = "http://docs.oasis-open.org/odata/ns/edm";
    /// <summary>
    /// Flattened shapes keyed by namespace-qualified type name, covering both entity and complex
    /// types.
    /// </summary>
    private readonly FrozenDictionary<string, EntityShape> shapesByType;
    /// <summary>
    /// Entity sets (IsCollection true) and singletons (false) by name, with their types already
    /// alias-expanded.
    /// </summary>
    private readonly FrozenDictionary<string, Resource> resources;
    /// <summary>
    /// Maps a schema alias to its full namespace, used to rewrite the part of a name before the
    /// first dot.
    /// </summary>
    private readonly FrozenDictionary<string, string> aliases;
    /// <summary>
    /// Overloads of actions and functions grouped under their qualified name.
    /// </summary>
    private readonly FrozenDictionary<string, Operation[]> operations;
    /// <summary>
    /// Unbound overloads reachable from the service root, keyed by the unqualified import name.
    /// </summary>
    private readonly FrozenDictionary<string, Operation[]> imports;
    private readonly FrozenDictionary<string, EnumType> enums;
    /// <summary>
    /// Non-abstract entity types in ordinal name order, precomputed so GetConcreteEntityTypes only
    /// needs to filter.
    /// </summary>
    private readonly EntityShape[] concreteEntityTypes;

    internal readonly record struct Column(string Name, string Type);
    internal readonly record struct NavigationProperty(string Name, string TargetType, bool IsCollection);
    internal readonly record struct Resource(string Type, bool IsCollection)
    {
        /// <summary>
        /// Uses CSDL's own Collection(T) syntax, so Parse can read the text back into an equal
        /// Resource.
        /// </summary>
        public string DisplayType => IsCollection ? $"Collection({Type})" : Type;
    }
    /// <summary>
    /// Alias carries the PropertyRef Alias attribute and is null when the key has none.
    /// </summary>
    internal readonly record struct Key(string Name, string? Alias);
    /// <summary>
    /// Binding is null for unbound operations and Result is null when no ReturnType was declared;
    /// Parameters excludes the binding parameter.
    /// </summary>
    internal sealed record Operation(bool IsFunction, Resource? Binding, Resource? Result, Parameter[] Parameters);
    internal readonly record struct Parameter(string Name, string Type, bool Nullable = true, bool Optional = false);
    /// <summary>
    /// Members keep their document order.
    /// </summary>
    internal sealed record EnumType(string[] Members, bool IsFlags);

    private DataverseODataSchema(Dictionary<string, Resource> resources, Dictionary<string, EntityShape> types,
        Dictionary<string, string> aliases, Dictionary<string, Operation[]> operations,
        Dictionary<string, Operation[]> imports, Dictionary<string, EnumType> enums)
    {
        shapesByType = types.ToFrozenDictionary(StringComparer.Ordinal);
        this.resources = resources.ToFrozenDictionary(StringComparer.Ordinal);
        this.aliases = aliases.ToFrozenDictionary(StringComparer.Ordinal);
        this.operations = operations.ToFrozenDictionary(StringComparer.Ordinal);
        this.imports = imports.ToFrozenDictionary(StringComparer.Ordinal);
        this.enums = enums.ToFrozenDictionary(StringComparer.Ordinal);
        concreteEntityTypes = [.. types.Values
            .Where(type => type.IsEntity && !type.IsAbstract)
            .OrderBy(type => type.Name, StringComparer.Ordinal)];
        // Only collection resources are listed, so singletons can be resolved by TryGetResource
        // but do not appear here.
        EntitySets = [.. resources.Where(pair => pair.Value.IsCollection).Select(pair => pair.Key).Order(StringComparer.Ordinal)];
    }

    public string[] EntitySets { get; }

    /// <summary>
    /// Returns an empty array both for an unknown name and for a resource whose type has no
    /// resolved shape; singletons are accepted too.
    /// </summary>
    public Column[] GetColumns(string entitySet)
        => TryGetResource(entitySet.AsSpan(), out Resource resource)
        ? GetShape(resource.Type)?.Columns ?? []
        : [];

    public NavigationProperty[] GetNavigationProperties(string entitySet)
        => TryGetResource(entitySet.AsSpan(), out Resource resource)
        ? GetShape(resource.Type)?.NavigationProperties ?? []
        : [];

    /// <summary>
    /// Linear search by exact ordinal name; the target type was alias-expanded during Resolve, so
    /// GetShape finds it directly.
    /// </summary>
    public Column[] GetRelatedColumns(string entitySet, string navigation)
    {
        foreach (NavigationProperty property in GetNavigationProperties(entitySet))
            if (string.Equals(property.Name, navigation, StringComparison.Ordinal))
                return GetShape(property.TargetType)?.Columns ?? [];

        return [];
    }

    /// <summary>
    /// The span-based alternate lookup lets callers probe with a slice of a larger string without
    /// allocating a new string.
    /// </summary>
    public bool TryGetResource(ReadOnlySpan<char> name, out Resource resource)
        => resources.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(name, out resource);

    public EntityShape? GetShape(string name)
        => shapesByType.GetValueOrDefault(name);

    /// <summary>
    /// Yields each concrete entity type equal to or derived from the given type, in ordinal name
    /// order.
    /// </summary>
    public IEnumerable<EntityShape> GetConcreteEntityTypes(string type)
        => concreteEntityTypes.Where(candidate => IsAssignableTo(candidate.Name, type));

    public EnumType? GetEnum(string type)
        => enums.GetValueOrDefault(type);

    /// <summary>
    /// Unlike TryGetShape, only the alias-expanded name is tried; a name whose first segment is not
    /// an alias comes back unchanged, so full names still resolve.
    /// </summary>
    public EnumType? FindEnum(ReadOnlySpan<char> type)
        => enums.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(ExpandAlias(type), out EnumType? value) ? value : null;

    /// <summary>
    /// Returns null for singletons and for complex types, because only entity sets backed by entity
    /// types are treated as keyed here.
    /// </summary>
    public EntityShape? GetKeyShape(string entitySet)
        => TryGetResource(entitySet.AsSpan(), out Resource resource)
        && resource.IsCollection
        && GetShape(resource.Type) is { IsEntity: true } type
        ? type
        : null;

    /// <summary>
    /// Looks up an entity type, expanding one leading schema alias to its full namespace.
    /// </summary>
    public bool TryGetShape(ReadOnlySpan<char> name, out EntityShape? shape)
    {
        // The literal name is tried first and the alias expansion second, so an already qualified
        // name never allocates.
        FrozenDictionary<string, EntityShape>.AlternateLookup<ReadOnlySpan<char>> lookup = shapesByType.GetAlternateLookup<ReadOnlySpan<char>>();
        return lookup.TryGetValue(name, out shape) || lookup.TryGetValue(ExpandAlias(name), out shape);
    }

    public Operation[] GetOperations(ReadOnlySpan<char> name, bool serviceRoot)
    {
        // Service-root lookups use import names as written, with no alias expansion; bound or
        // qualified lookups may use an alias prefix.
        FrozenDictionary<string, Operation[]>.AlternateLookup<ReadOnlySpan<char>> lookup = (serviceRoot ? imports : operations).GetAlternateLookup<ReadOnlySpan<char>>();
        return lookup.TryGetValue(name, out Operation[]? overloads)
            || !serviceRoot && lookup.TryGetValue(ExpandAlias(name), out overloads)
            ? overloads
            : [];
    }

    public IEnumerable<KeyValuePair<string, Operation[]>> GetOperationGroups(bool serviceRoot)
        => serviceRoot ? imports : operations;

    /// <summary>
    /// Without a receiver, only unbound operations match. Otherwise collection-ness must be equal
    /// and the receiver type must derive from the binding type: a receiver Collection(N.D) matches
    /// a binding Collection(N.B) when D's base chain reaches B.
    /// </summary>
    public bool MatchesReceiver(Operation operation, Resource? receiver)
        => receiver is not Resource actual
        ? operation.Binding is null
        : operation.Binding is Resource declared
        && actual.IsCollection == declared.IsCollection
        && IsAssignableTo(actual.Type, declared.Type);

    /// <summary>
    /// Walks the BaseType chain from type upward. For D based on B based on C, IsAssignableTo("D",
    /// "C") tests D, then B, then C and returns true. An unknown type ends the walk after comparing
    /// only itself. The depth bound of shapesByType.Count keeps a cyclic base chain from looping
    /// forever.
    /// </summary>
    public bool IsAssignableTo(string type, string expected)
    {
        string? candidate = type;
        for (int depth = 0; depth <= shapesByType.Count && candidate is not null; depth++)
        {
            if (candidate == expected)
                return true;

            candidate = GetShape(candidate)?.BaseType;
        }
        return false;
    }

    /// <summary>
    /// Only the segment before the first dot is treated as an alias, and a leading dot is ignored.
    /// With alias A mapped to X.Y, "A.t" becomes "X.Y.t" as a new string; any other name comes back
    /// as the same span.
    /// </summary>
    private ReadOnlySpan<char> ExpandAlias(ReadOnlySpan<char> name)
    {
        int dot = name.IndexOf('.');
        return dot > 0 && aliases.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(name[..dot], out string? alias)
            ? string.Concat(alias.AsSpan(), name[dot..])
            : name;
    }
    /// <summary>Parses CSDL metadata into an immutable schema.</summary>
    public static async Task<DataverseODataSchema> ReadAsync(Stream stream, CancellationToken token)
    {
        using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 64L * 1_024 * 1_024,
        });
        // Raw declarations collected during the pass. Type names inside them stay as written until
        // every Schema alias is known.
        var types = new Dictionary<string, EntityType>(StringComparer.Ordinal);
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        var entitySets = new Dictionary<string, Resource>(StringComparer.Ordinal);
        var operationDefinitions = new List<OperationDefinition>();
        var operationImports = new Dictionary<string, (string Target, bool IsFunction)>(StringComparer.Ordinal);
        var enums = new Dictionary<string, EnumType>(StringComparer.Ordinal);
        // Members and enumName hold the EnumType being read; they are flushed into enums when the
        // reader leaves it.
        List<string>? members = null;
        string? enumName = null;
        bool isFlags = false;
        string? currentSchema = null;
        EntityType? currentType = null;
        OperationDefinition? currentOperation = null;
        // Each depth records the element that opened the current scope, with -1 meaning no scope
        // is open; child elements are accepted only at the exact depths below it.
        int typeDepth = -1, operationDepth = -1, memberDepth = -1, parameterDepth = -1;

        // WaitAsync lets cancellation end the wait for a pending read rather than only stopping
        // between nodes.
        while (await reader.ReadAsync().WaitAsync(token).ConfigureAwait(false))
        {
            token.ThrowIfCancellationRequested();
            // Scopes close here, before the switch. Any node at or above the opening element's
            // depth (its end tag or a following sibling) means that element is finished, which
            // also handles self-closing elements. A sibling EntityType therefore closes the
            // previous type before opening its own.
            if (currentType is not null && reader.Depth <= typeDepth) currentType = null;
            if (currentOperation is not null && reader.Depth <= operationDepth) currentOperation = null;
            if (parameterDepth >= 0 && reader.Depth <= parameterDepth) parameterDepth = -1;
            // The enum is stored when its scope ends, so members from nested Member elements are
            // all collected first.
            if (members is not null && reader.Depth <= memberDepth)
            {
                enums[enumName!] = new(members.ToArray(), isFlags);
                members = null;
            }
            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == Edm)
                switch (reader.LocalName)
                {
                    case "Schema":
                        // The namespace prefixes every type, operation and enum name declared
                        // until the next Schema element.
                        currentSchema = reader.GetAttribute("Namespace");
                        if (currentSchema is not null
                            && reader.GetAttribute("Alias") is string alias)
                            aliases[alias] = currentSchema;
                        break;
                    // Entity and complex types share one record, with IsEntity telling them apart.
                    // Boolean attributes count as set only when their text is exactly "true".
                    case "EntityType" or "ComplexType" when currentSchema is not null
                        && reader.GetAttribute("Name") is string typeName:
                        currentType = new(
                            reader.GetAttribute("BaseType"),
                            reader.LocalName == "EntityType",
                            reader.GetAttribute("Abstract") == "true",
                            reader.GetAttribute("OpenType") == "true",
                            reader.GetAttribute("HasStream") == "true",
                            [],
                            [],
                            []);
                        types[currentSchema + "." + typeName] = currentType;
                        typeDepth = reader.Depth;
                        break;
                    // Only direct children count, so Property elements nested deeper inside the
                    // type are not treated as its columns.
                    case "Property" when currentType is not null && reader.Depth == typeDepth + 1
                        && reader.GetAttribute("Name") is string columnName
                        && reader.GetAttribute("Type") is string columnType:
                        currentType.Columns.Add(new(columnName, columnType));
                        break;
                    case "NavigationProperty" when currentType is not null && reader.Depth == typeDepth + 1
                        && reader.GetAttribute("Name") is string navigation
                        && reader.GetAttribute("Type") is string navigationType:
                        currentType.NavigationProperties.Add((navigation, navigationType));
                        break;
                    // Entity sets and singletons share one map, so a later declaration with the
                    // same name replaces an earlier one.
                    case "EntitySet" when reader.GetAttribute("Name") is string set
                        && reader.GetAttribute("EntityType") is string type:
                        entitySets[set] = new(type, true);
                        break;
                    case "Singleton" when reader.GetAttribute("Name") is string singleton
                        && reader.GetAttribute("Type") is string type:
                        entitySets[singleton] = new(type, false);
                        break;
                    // Depth + 2 because PropertyRef sits inside the type's Key element.
                    case "PropertyRef" when currentType is not null && reader.Depth == typeDepth + 2
                        && reader.GetAttribute("Name") is string key:
                        currentType.Keys.Add(new(key, reader.GetAttribute("Alias")));
                        break;
                    case "Action" or "Function" when currentSchema is not null
                        && reader.GetAttribute("Name") is string operationName:
                        currentOperation = new(currentSchema + "." + operationName, reader.LocalName == "Function",
                            reader.GetAttribute("IsBound") == "true");
                        operationDefinitions.Add(currentOperation);
                        operationDepth = reader.Depth;
                        break;
                    case "EnumType" when currentSchema is not null
                        && reader.GetAttribute("Name") is string parsedEnumName:
                        isFlags = reader.GetAttribute("IsFlags") == "true";
                        enumName = currentSchema + "." + parsedEnumName;
                        members = [];
                        memberDepth = reader.Depth;
                        break;
                    case "Member" when members is not null && reader.Depth == memberDepth + 1
                        && reader.GetAttribute("Name") is string member:
                        members.Add(member);
                        break;
                    // Nullable defaults to true unless the attribute is exactly "false". The
                    // parameter's depth is kept so annotations nested inside it can be matched.
                    case "Parameter" when currentOperation is not null && reader.Depth == operationDepth + 1
                        && reader.GetAttribute("Name") is string parameterName
                        && reader.GetAttribute("Type") is string parameterType:
                        currentOperation.Parameters.Add(new(
                            parameterName,
                            parameterType,
                            reader.GetAttribute("Nullable") != "false",
                            false));
                        parameterDepth = reader.Depth;
                        break;
                    // Marks the most recently added parameter optional. The Term is accepted both
                    // in its short Core form and its fully qualified form.
                    case "Annotation" when currentOperation is not null && parameterDepth >= 0
                        && reader.Depth == parameterDepth + 1
                        && reader.GetAttribute("Term") is "Core.OptionalParameter" or "Org.OData.Core.V1.OptionalParameter":
                        currentOperation.Parameters[^1] = currentOperation.Parameters[^1] with { Optional = true };
                        break;
                    case "ReturnType" when currentOperation is not null && reader.Depth == operationDepth + 1:
                        currentOperation.ReturnType = reader.GetAttribute("Type");
                        break;
                    case "ActionImport" or "FunctionImport"
                        when reader.GetAttribute("Name") is string importName
                        && reader.GetAttribute(reader.LocalName == "ActionImport" ? "Action" : "Function")
                            is string target:
                        operationImports[importName] = (target, reader.LocalName == "FunctionImport");
                        break;
                }
        }

        // A document with neither EntitySet nor Singleton elements is rejected.
        if (entitySets.Count == 0)
            throw new XmlException("The CSDL contains no entity sets.");

        // Qualification happens only after the pass because alias declarations may appear after
        // the names that use them.
        var resources = new Dictionary<string, Resource>(entitySets.Count, StringComparer.Ordinal);
        var resolved = new Dictionary<string, EntityShape>(types.Count, StringComparer.Ordinal);
        foreach ((string typeName, Resource resource) in entitySets)
            resources.Add(typeName, resource with { Type = Qualify(resource.Type) });
        // Every type is resolved up front, so the frozen shape map also contains complex types and
        // types not used by any entity set.
        foreach (string typeName in types.Keys)
            Resolve(typeName);

        Dictionary<string, Operation[]> operations = operationDefinitions
            .GroupBy(definition => definition.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(definition => new Operation(
                definition.IsFunction,
                definition.IsBound ? Parse(definition.Parameters.Count == 0 ? "" : definition.Parameters[0].Type) : null,
                definition.ReturnType is null ? null : Parse(definition.ReturnType),
                [.. definition.Parameters.Skip(definition.IsBound ? 1 : 0).Select(parameter => parameter with { Type = Parse(parameter.Type).DisplayType })])).ToArray(),
                StringComparer.Ordinal);
        var imports = new Dictionary<string, Operation[]>(StringComparer.Ordinal);
        // An import whose target is not found is dropped. Otherwise it keeps only unbound
        // overloads of the same kind as the import.
        foreach ((string name, (string target, bool isFunction)) in operationImports)
            if (operations.TryGetValue(Qualify(target), out var overloads))
                imports[name] = [.. overloads.Where(overload =>
                    overload.Binding is null && overload.IsFunction == isFunction)];
        return new DataverseODataSchema(resources, resolved, aliases, operations, imports, enums);

        // Memoized flattening of one type with its ancestors. Types are visited from the most
        // derived upward, so TryAdd keeps a derived type's column or navigation property over an
        // inherited one of the same name. Keys come from the nearest type that declares any. Open
        // and HasStream are set if any type in the chain sets them. The seen set stops a cyclic
        // base chain, and an unknown base type ends the walk.
        EntityShape Resolve(string typeName)
        {
            token.ThrowIfCancellationRequested();
            if (resolved.TryGetValue(typeName, out EntityShape? value))
                return value;

            HashSet<string> seen = new(StringComparer.Ordinal);
            Dictionary<string, Column> columns = new(StringComparer.Ordinal);
            Dictionary<string, NavigationProperty> navigationProperties = new(StringComparer.Ordinal);
            List<Key> keys = [];
            bool open = false, hasStream = false;
            string? current = typeName;
            while (current is not null && seen.Add(current) && types.TryGetValue(current, out EntityType? type))
            {
                foreach (Column column in type.Columns)
                    columns.TryAdd(column.Name, column with { Type = Parse(column.Type).DisplayType });
                if (keys.Count == 0)
                    keys.AddRange(type.Keys);
                open |= type.Open;
                hasStream |= type.HasStream;
                foreach ((string name, string target) in type.NavigationProperties)
                {
                    Resource resource = Parse(target);
                    navigationProperties.TryAdd(name, new(name, resource.Type, resource.IsCollection));
                }
                current = Qualify(type.BaseType);
            }

            // Columns and navigation properties are sorted by ordinal name, so their order does
            // not depend on declaration order.
            value = new EntityShape(columns.Values.OrderBy(property => property.Name, StringComparer.Ordinal).ToArray(),
                navigationProperties.Values.OrderBy(property => property.Name, StringComparer.Ordinal).ToArray(),
                typeName, Qualify(types[typeName].BaseType), types[typeName].IsEntity, types[typeName].IsAbstract,
                open, hasStream, keys.ToArray());
            resolved.Add(typeName, value);
            return value;
        }

        // Splits the Collection(...) wrapper off by text alone. "Collection(A.t)" gives
        // Resource("X.Y.t", true) when A maps to X.Y; a name without the wrapper gives a
        // non-collection.
        Resource Parse(string name)
        {
            bool collection = name.StartsWith("Collection(", StringComparison.Ordinal) && name.EndsWith(')');
            string type = collection ? name["Collection(".Length..^1] : name;
            return new(Qualify(type), collection);
        }

        // String counterpart of ExpandAlias for use during parsing, before the frozen alias map
        // exists; null passes through so a missing BaseType stays null.
        string? Qualify(string? name)
        {
            if (name is null)
                return null;

            int dot = name.IndexOf('.');
            return dot > 0 && aliases.TryGetValue(name[..dot], out string? alias) ? alias + name[dot..] : name;
        }
    }

    /// <summary>
    /// Mutable parse-time form of a type: only its own declared members, with type names still as
    /// written.
    /// </summary>
    private sealed record EntityType(string? BaseType, bool IsEntity, bool IsAbstract, bool Open, bool HasStream,
        List<Column> Columns, List<(string Name, string Target)> NavigationProperties, List<Key> Keys);
    /// <summary>
    /// Parameters still include the binding parameter of a bound operation; ReturnType is set only
    /// when a ReturnType element follows.
    /// </summary>
    private sealed record OperationDefinition(string Name, bool IsFunction, bool IsBound)
    {
        public string? ReturnType { get; set; }
        public List<Parameter> Parameters { get; } = [];
    }
    /// <summary>
    /// Resolved form of a type, including inherited members, with qualified type names and
    /// display-form column types.
    /// </summary>
    internal sealed record EntityShape(Column[] Columns, NavigationProperty[] NavigationProperties, string Name,
        string? BaseType, bool IsEntity, bool IsAbstract, bool Open, bool HasStream, Key[] Keys);
}
