using System.Globalization;

namespace BraneNia.Cli;

/// <summary>
/// A caret position in a Dataverse $filter option.
/// </summary>
internal readonly record struct ODataFilterCompletion(ODataUrlSyntax Syntax, int RootIndex, ODataExpression Expression, ODataPathSegment[] Expansion, UrlSpan Value) {
	//
	// The Boolean string functions, offered where a filter expression starts.
	//
	private static readonly string[] StringFunctions = ["contains", "startswith", "endswith",];

	/// <summary>
	/// The string functions as items inserted at the offset, for a filter whose value is still empty.
	/// </summary>
	public static QueryCompletion[] GetStarterFunctions(int offset) {
		return [.. StringFunctions.Select(name => new QueryCompletion(name, "OData string function", new UrlSpan(offset, offset), name + "(", null, 3, null, null, true)),];
	}

	/// <summary>
	/// Detects a caret inside a <c>$filter</c> value. The value may itself be empty; filters and expanded options nested in
	/// <c>$expand</c> are searched recursively.
	/// </summary>
	public static ODataFilterCompletion? Find(ODataUrlSyntax syntax, string text, int rootIndex, int offset) {
		return Find(syntax.Query, [], syntax, text, rootIndex, offset);
	}

	private static ODataFilterCompletion? Find(IReadOnlyList<ODataQueryOption> options, ODataPathSegment[] expansion, ODataUrlSyntax syntax, string text, int rootIndex, int offset) {
		foreach (var option in options) {
			if (option.Value is not { } value || !value.ContainsCaret(offset)) {
				continue;
			}

			if (option.Kind == ODataOptionKind.Filter && option.Expressions is [{ } expression,]) {
				return new ODataFilterCompletion(syntax, rootIndex, expression, expansion, value);
			}

			//
			// Items of `$expand` carry their own nested options; a caret inside them searches those options with the item's
			// navigation path appended, less a trailing `$ref` or `$count`.
			//
			if (option.Kind == ODataOptionKind.Expand && option.Projection is { } items) {
				foreach (var item in items) {
					if (item.Group is { } group && group.Span.ContainsCaret(offset) && item.Path.Length > 0) {
						var last = item.Path[^1].Name.Slice(text);
						var segments = ODataUrlSyntax.TextEquals(last, "$ref") || ODataUrlSyntax.TextEquals(last, "$count") ? item.Path.AsSpan(0, item.Path.Length - 1) : item.Path.AsSpan();
						if (Find(group.Options, [.. expansion, .. segments,], syntax, text, rootIndex, offset) is { } found) {
							return found;
						}
					}
				}
			}
		}

		return null;
	}

	/// <summary>Completions at the offset from the parsed filter and the schema, or an empty result when the path does not bind.</summary>
	public QueryCompletion[] GetItems(DataverseODataSchema schema, string text, int offset, Func<DataverseChoiceColumn, DataverseChoiceOptions>? getChoices = null, Action<DataverseODataSchema.EntityShape, UrlSpan>? observeMember = null) {
		//
		// The request path binds to the resource `$it` names; the `$expand` path below it binds to the resource whose
		// members the filter names.
		//
		var binding = new ODataSchemaBinding(schema, text, null);
		if (binding.BindPath(Syntax, RootIndex, Syntax.Path.Count, out var receiver) is not null || receiver is not { } root) {
			return [];
		}

		if (binding.BindSegments(Expansion, 0, Expansion.Length, ref receiver) is not null || receiver is not { } target) {
			return [];
		}

		var visitor = new FilterVisitor(schema, text, offset, target with { IsCollection = false }, root with { IsCollection = false }, getChoices, observeMember);
		return visitor.Complete(Expression, Value.End);
	}

	private sealed record Scope(UrlSpan Alias, DataverseODataSchema.Resource Item, Scope? Outer);

	/// <summary>
	/// Walks the filter tree for the node containing the caret, carrying the schema item seen by the expression, lambda scopes,
	/// and left operands that complete comparand literals.
	/// </summary>
	private readonly struct FilterVisitor(DataverseODataSchema schema, string text, int offset, DataverseODataSchema.Resource target, DataverseODataSchema.Resource request, Func<DataverseChoiceColumn, DataverseChoiceOptions>? getChoices, Action<DataverseODataSchema.EntityShape, UrlSpan>? observeMember) {
		private readonly DataverseODataSchema schema = schema;
		private readonly string text = text;
		private readonly int offset = offset;
		private readonly DataverseODataSchema.Resource target = target;
		private readonly DataverseODataSchema.Resource request = request;
		private readonly Func<DataverseChoiceColumn, DataverseChoiceOptions>? getChoices = getChoices;
		private readonly Action<DataverseODataSchema.EntityShape, UrlSpan>? observeMember = observeMember;

		//
		// Comparison operators for ordered operands, equality alone for Boolean, Guid and enum operands, and the logical
		// operators.
		//
		private static readonly string[] Comparisons = ["eq", "ne", "gt", "ge", "lt", "le",];
		private static readonly string[] Equality = ["eq", "ne",];
		private static readonly string[] Logical = ["and", "or",];

		public QueryCompletion[] Complete(ODataExpression expression, int end) {
			if (expression.Kind == ODataExpressionKind.Missing) {
				return CompleteRoot(new UrlSpan(this.offset, this.offset));
			}

			//
			// Past the end of the expression only an operator can follow.
			//
			if (this.offset > expression.Span.End) {
				return CompleteOperators(expression, end);
			}

			return Visit(expression, null, 0) ?? [];
		}

		/// <summary>Completions at the caret, attributed to the innermost expression containing it; <see langword="null"/> outside.</summary>
		public QueryCompletion[]? Visit(ODataExpression expression, Scope? scope, int depth) {
			if (depth >= 64 || !expression.Span.ContainsCaret(this.offset)) {
				return null;
			}

			//
			// A member's segment completes from its receiver's resource; an `any` or `all` call over a collection opens a scope
			// for its lambda variable.
			//
			if (expression is { Kind: ODataExpressionKind.Member, Left: { } receiver, Right: { } segment, }) {
				if (this.offset < expression.Head.End) {
					return Visit(receiver, scope, depth + 1);
				}

				if (segment is { Kind: ODataExpressionKind.Call, Items: [{ Kind: ODataExpressionKind.Lambda, Left: { Kind: ODataExpressionKind.Name, } variable, Right: { } body, } lambda,], } && IsLambda(segment.Head)) {
					if (this.offset < lambda.Head.End || Resolve(receiver, scope, depth + 1) is not { IsCollection: true, } element) {
						return null;
					}

					var next = new Scope(variable.Head, element with { IsCollection = false, }, scope);
					return this.offset < body.Span.Start ? CompleteAliases(next, new UrlSpan(this.offset, this.offset)) : Visit(body, next, depth + 1);
				}

				if (segment.Kind is ODataExpressionKind.Name or ODataExpressionKind.Missing && (segment.Head.ContainsCaret(this.offset) || this.offset < segment.Head.Start)) {
					return CompleteMembers(receiver, segment.Head, scope, depth + 1);
				}

				return Visit(segment, scope, depth + 1);
			}

			//
			// The right operand of `eq` or `ne` completes the values of a Boolean, enum or choice column named on the left.
			//
			if (expression is { Kind: ODataExpressionKind.Binary, Left: { } left, Right: { } right, } && Decode(expression.Head.Slice(text)) is "eq" or "ne" && this.offset >= expression.Head.End && (right.Kind == ODataExpressionKind.Missing || (right.Kind is ODataExpressionKind.Name or ODataExpressionKind.Literal && right.Span.ContainsCaret(this.offset))) && Resolve(left, scope, depth + 1) is { IsCollection: false, } operand)
			{
				var value = this.offset >= right.Span.Start ? right.Span : new UrlSpan(this.offset, right.Span.End);
				var prefix = Decode(text.AsSpan(value.Start, this.offset - value.Start));

				if (operand.Type == "Edm.Boolean" || schema.GetEnum(operand.Type) is not null) {
					return ODataParameterValues.Complete(schema, [operand.Type], prefix.ToString(), value, false);
				}

				if (operand.Type == "Edm.Int32" && getChoices is not null && FindChoiceColumn(left, scope, depth + 1) is { } column && getChoices(column) is { } choices) {
					var labels = choices.Complete(prefix, value);
					if (labels.Length > 0) {
						return labels;
					}
				}
			}

			//
			// A bare name or an empty operand completes the target's members, or inside a lambda the variables in scope;
			// otherwise the operand containing the caret completes.
			//
			if (expression.Kind is ODataExpressionKind.Name or ODataExpressionKind.Missing) {
				return scope is null ? CompleteRoot(expression.Head) : CompleteAliases(scope, expression.Head);
			}

			if (expression.Left is { } operandLeft && Visit(operandLeft, scope, depth + 1) is { } leftItems) {
				return leftItems;
			}

			if (expression.Right is { } operandRight && Visit(operandRight, scope, depth + 1) is { } rightItems) {
				return rightItems;
			}

			if (expression.Items is { } items) {
				foreach (var item in items) {
					if (Visit(item, scope, depth + 1) is { } value) {
						return value;
					}
				}
			}

			return null;
		}

		/// <summary>Completes the named members of a structured resource, or offers a collection's lambda operators.</summary>
		private QueryCompletion[] CompleteMembers(ODataExpression receiver, UrlSpan replacement, Scope? scope, int depth) {
			if (Resolve(receiver, scope, depth) is not { } resource) {
				return [];
			}

			//
			// A caret before the segment inserts at the caret instead of replacing the segment.
			//
			if (this.offset < replacement.Start) {
				replacement = new UrlSpan(this.offset, this.offset);
			}

			return resource.IsCollection ? CompleteLambdas(resource, replacement, scope) : CompleteShape(resource, replacement);
		}

		/// <summary>
		/// Lambda operators over a collection of structured or primitive items, with a snippet naming an alias not yet in scope.
		/// </summary>
		private QueryCompletion[] CompleteLambdas(DataverseODataSchema.Resource resource, UrlSpan replacement, Scope? scope) {
			var structured = schema.GetShape(resource.Type) is not null;
			if (!structured && !resource.Type.StartsWith("Edm.", StringComparison.Ordinal)) {
				return [];
			}

			var prefix = Decode(this.text.AsSpan(replacement.Start, this.offset - replacement.Start));
			var any = "any".AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
			var all = "all".AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
			if (!any && !all) {
				return [];
			}

			//
			// The alias is the lowercase initial of the structured element type's last segment, or `v`, then counts up past scope
			// aliases -- `(v:v/any(v2:...))` nests legally.
			//
			var initial = structured ? resource.Type[(resource.Type.LastIndexOf('.') + 1)..][0] : 'v';
			var first = char.IsAsciiLetter(initial) ? char.ToLowerInvariant(initial).ToString() : "v";
			var alias = first;

			Scope? past = scope;
			var count = 2;
			while (IsAliasInScope(alias, past)) {
				alias = first + count.ToString(CultureInfo.InvariantCulture);
				count++;
			}

			QueryCompletion Lambda(string name, string detail) => new(name, detail, replacement, name + "(", null, 3, null, name + "(${1:" + alias + "}:$1" + (structured ? "/" : " ") + "$0)", false);

			var items = new List<QueryCompletion>(3);
			if (any) {
				items.Add(Lambda("any", "At least one item matches the predicate"));
				items.Add(new("any()", "Collection has at least one item", replacement, "any()", null, 3, "any", null, false));
			}

			if (all) {
				items.Add(Lambda("all", "Every item matches the predicate"));
			}

			return [.. items,];
		}

		private bool IsAliasInScope(string alias, Scope? scope) {
			for (var line = scope; line is not null; line = line.Outer) {
				if (Decode(line.Alias.Slice(text)).Equals(alias, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Where a filter expression starts: the string functions and the members of the target shape.
		/// </summary>
		private QueryCompletion[] CompleteRoot(UrlSpan replacement) {
			var functions = CompleteWords(StringFunctions, replacement, "OData string function", true);
			var shape = CompleteShape(target, replacement);
			if (functions.Length > 0) {
				var merged = new List<QueryCompletion>();
				merged.AddRange(shape.Take(ODataCompletionContext.Limit - functions.Length));
				merged.AddRange(functions);
				return [.. merged,];
			}

			return shape;
		}

		/// <summary>Completes the columns and navigation properties of a structured resource, or hands its shape to the observer.</summary>
		private QueryCompletion[] CompleteShape(DataverseODataSchema.Resource resource, UrlSpan replacement) {
			if (schema.GetShape(resource.Type) is not { } shape) {
				return [];
			}

			if (observeMember is not null) {
				observeMember(shape, replacement);
				return [];
			}

			var prefix = Decode(text.AsSpan(replacement.Start, offset - replacement.Start));
			var columns = ODataCompletionContext.GetColumnItems(shape.Columns, prefix, replacement, null);
			if (columns.Length == ODataCompletionContext.Limit) {
				return columns;
			}

			List<QueryCompletion>? merged = null;
			foreach (var property in shape.NavigationProperties) {
				if (property.Name.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
					(merged ??= [.. columns,])
						.Add(new(property.Name, new DataverseODataSchema.Resource(property.TargetType, property.IsCollection).DisplayType, replacement, property.Name, "navigation", 18, null, null, true));
					if (merged.Count == ODataCompletionContext.Limit) {
						break;
					}
				}
			}

			return merged?.ToArray() ?? columns;
		}

		/// <summary>
		/// Offers operators for the word after the expression, which must follow whitespace and be the only token there: logical
		/// ones after a comparison, a logical operator, a string function or a lambda, comparison ones after a scalar operand.
		/// </summary>
		private QueryCompletion[] CompleteOperators(ODataExpression expression, int end) {
			var gap = text.AsSpan(expression.Span.End, end - expression.Span.End);
			if (gap.IsEmpty || !char.IsWhiteSpace(ODataUrlLexer.ReadCharacter(gap, 0, out _))) {
				return [];
			}

			var lexer = new ODataUrlLexer(gap, 0);
			var token = lexer.Next();
			UrlSpan value;
			if (token.Kind == ODataTokenKind.End) {
				value = new UrlSpan(offset, offset);
			} else if (token.Kind == ODataTokenKind.Word && token.Span.ContainsCaret(offset - expression.Span.End) && lexer.Next().Kind == ODataTokenKind.End) {
				value = new UrlSpan(expression.Span.End + token.Span.Start, expression.Span.End + token.Span.End);
			} else {
				return [];
			}

			if ((expression.Kind == ODataExpressionKind.Binary && Decode(expression.Head.Slice(text)) is "eq" or "ne" or "gt" or "ge" or "lt" or "le" or "has" or "in" or "and" or "or")
				|| (expression.Kind == ODataExpressionKind.Call && StringFunctions.Contains(Decode(expression.Head.Slice(text)).ToString())) || expression.Right is { Kind: ODataExpressionKind.Call, } right && IsLambda(right.Head))
			{
				return CompleteWords(Logical, value, "Logical operator", false);
			}

			if (Resolve(expression, null, 0) is not { IsCollection: false, } scalar || schema.GetShape(scalar.Type) is not null) {
				return [];
			}

			//
			// A scalar operand takes the comparison operators; Boolean, Guid and enum operands take only equality.
			//
			var operators = scalar.Type is "Edm.Boolean" or "Edm.Guid" || schema.GetEnum(scalar.Type) is not null ? Equality : Comparisons;
			return CompleteWords(operators, value, "Comparison operator", false);
		}

		private QueryCompletion[] CompleteWords(string[] words, UrlSpan replacement, string detail, bool function) {
			var prefix = Decode(text.AsSpan(replacement.Start, offset - replacement.Start));
			var items = new List<QueryCompletion>();
			foreach (var word in words) {
				if (word.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
					items.Add(new(word, detail, replacement, function ? word + "(" : word, null, function ? 3 : 14, null, null, true));
				}
			}

			return [.. items,];
		}

		/// <summary>Completes the variables declared by enclosing lambdas, and <c>$it</c>.</summary>
		private QueryCompletion[] CompleteAliases(Scope scope, UrlSpan replacement) {
			var prefix = Decode(this.text.AsSpan(replacement.Start, offset - replacement.Start));
			var aliases = new List<QueryCompletion>();
			for (var line = scope; line is not null; line = line.Outer) {
				var alias = Decode(line.Alias.Slice(text));
				if (alias.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
					var name = alias.ToString();
					if (!aliases.Exists(item => item.Name == name)) {
						aliases.Add(new(name, line.Item.Type, replacement, name, null, 6, null, null, true));
					}
				}
			}

			//
			// `$it` names the request's own resource.
			//
			if ("$it".AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				aliases.Add(new("$it", request.Type, replacement, "$it", null, 6, null, null, true));
			}

			return [.. aliases,];
		}

		/// <summary>Resolves the schema resource a name or member path denotes; <see langword="null"/> where it does not bind.</summary>
		private DataverseODataSchema.Resource? Resolve(ODataExpression expression, Scope? scope, int depth) {
			if (depth >= 64) {
				return null;
			}

			if (expression.Kind == ODataExpressionKind.Name) {
				var name = Decode(expression.Head.Slice(this.text));
				for (var line = scope; line is not null; line = line.Outer) {
					if (name.SequenceEqual(Decode(line.Alias.Slice(this.text)))) {
						return line.Item;
					}
				}

				if (name.SequenceEqual("$it")) {
					return request;
				}

				return scope is null ? ResolveMember(target, expression) : null;
			}

			//
			// A member path resolves segment by segment through single-valued resources.
			//
			return expression is { Kind: ODataExpressionKind.Member, Left: { } receiver, Right: { Kind: ODataExpressionKind.Name, } segment, } && Resolve(receiver, scope, depth + 1) is { IsCollection: false, } resource ? ResolveMember(resource, segment) : null;
		}

		/// <summary>Binds one member of the receiver; <see langword="null"/> on a binding error.</summary>
		private DataverseODataSchema.Resource? ResolveMember(DataverseODataSchema.Resource receiver, ODataExpression expression) => new ODataSchemaBinding(schema, text, null).BindExpressionMember(receiver, expression, out var member) is null ? member : null;

		/// <summary>The entity and column the operand names -- a column of the target, or of the member just before the operand; <see langword="null"/> otherwise.</summary>
		private DataverseChoiceColumn? FindChoiceColumn(ODataExpression operand, Scope? scope, int depth) {
			DataverseODataSchema.Resource? receiver = target;
			if (operand is { Kind: ODataExpressionKind.Member, Left: { } owner, Right: { } property, }) {
				receiver = Resolve(owner, scope, depth);
				operand = property;
			}

			if (operand is not { Kind: ODataExpressionKind.Name, } || receiver is not { IsCollection: false } || schema.GetShape(receiver.Value.Type) is not { IsEntity: true, } entity) {
				return null;
			}

			//
			// Only a Dataverse entity type holds choice columns; `$`- and `@`-prefixed names are not columns.
			//
			var name = Decode(operand.Head.Slice(text));
			if (entity.Name.StartsWith("Microsoft.Dynamics.CRM.", StringComparison.Ordinal) && !name.IsEmpty && name[0] != '$' && name[0] != '@') {
				return new(entity.Name["Microsoft.Dynamics.CRM.".Length..], name.ToString());
			}

			return null;
		}

		/// <summary>Whether the name is a lambda operator.</summary>
		private bool IsLambda(UrlSpan name) => ODataUrlSyntax.TextEquals(name.Slice(text), "any") || ODataUrlSyntax.TextEquals(name.Slice(text), "all");

		private static ReadOnlySpan<char> Decode(ReadOnlySpan<char> name) => name.Contains('%') ? Uri.UnescapeDataString(name.ToString()).AsSpan() : name;
	}
}
