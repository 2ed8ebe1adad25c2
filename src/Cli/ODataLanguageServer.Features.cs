/*
 * Implements the schema-aware editor features for OData request documents: semantic diagnostics,
 * hover, signature help, document symbols, folding ranges, quick fixes and explorer drops. Most
 * handlers look up an open snapshot and the request target under a line, then work on the target's
 * parsed URL source. They map spans in that source back to document ranges through the target.
 * Schema-dependent features return nothing until both a schema and a selected environment exist.
 * Diagnostics are recomputed for every open document and republished only when they change.
 */
using System.Text.Json;
using StreamJsonRpc;

namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer
{
    /// <summary>
    /// Compares fresh semantic diagnostics with the stored array element by element, so documents
    /// whose findings did not change send no notification. All sends run together and complete as
    /// one task.
    /// </summary>
    private Task RefreshDiagnosticsAsync()
    {
        List<Task>? publications = null;
        foreach (var (uri, document) in this.documents)
        {
            var diagnostics = this.BindDiagnostics(document);
            if (!diagnostics.SequenceEqual(document.SemanticDiagnostics))
            {
                // Stored before sending, because SendDiagnosticsAsync reads the semantic
                // diagnostics from the snapshot.
                document.SemanticDiagnostics = diagnostics;
                (publications ??= [])
                    .Add(this.SendDiagnosticsAsync(uri, document));
            }
        }

        if (publications is not null)
            return Task.WhenAll(publications);
        return Task.CompletedTask;
    }

    private Diagnostic[] BindDiagnostics(OpenSnapshot document)
    {
        // Without a schema or environment nothing is bound. The empty result then differs from any
        // stored findings, so a refresh republishes the document with syntax diagnostics only.
        if (this.schema is not { } schema || this.environment is not { } env)
            return [];

        List<Diagnostic>? diagnostics = null;
        foreach (var (line, target) in document.Targets)
        {
            // A request can be listed under more than one line. Only the entry for its first part
            // is checked, so each request yields at most one finding.
            if (line != target.Parts[0].Line)
                continue;

            var source = target.Source;
            // Binding runs only on URLs that parsed without errors, passed validation and have a
            // service root located against the environment's organization URL.
            if (source.Syntax.Errors.Count != 0 ||
                source.Validation is not null ||
                !ODataServiceRoot.TryLocate(source.Syntax, source.Text,
                    env.OrganizationUrl, out var serviceRoot, out _))
                continue;

            if (source.Syntax.PathStart > 0 && serviceRoot != 0)
                continue;

            // Checks stop at the first finding, in this order: schema binding, then function
            // checks for GET requests, then alternate-key validation.
            var finding = source.Bind(schema, serviceRoot);
            if (finding is null && ODataOperationCompletion.IsGet(target.Method))
                finding = ODataOperationDiagnostics.CheckFunctions(
                    schema, source.Syntax, source.Text, serviceRoot);
            // Alternate keys are checked only against metadata whose Value is already available; a
            // load that is still pending is not awaited.
            if (finding is null && this.alternateKeys is not null)
            {
                var validation = ODataAlternateKeyValidation.Find(
                    source.Syntax, source.Text, serviceRoot, schema);
                if (validation is not null &&
                    this.GetAlternateKeys(env).Value is { } metadata)
                    finding = validation.Check(
                        schema.GetKeyShape(validation.EntitySet), metadata,
                        source.Text);
            }
            if (finding is not { } value)
                continue;
            (diagnostics ??= []).Add(new(target.Map(value.Span),
                value.Message, 2));
        }
        foreach (var body in document.Bodies)
        {
            var source = body.Source;
            if (source.Syntax.Errors.Count != 0 ||
                source.Validation is not null ||
                !ODataServiceRoot.TryLocate(source.Syntax, source.Text,
                    env.OrganizationUrl, out var serviceRoot, out _) ||
                source.Syntax.PathStart > 0 && serviceRoot != 0)
                continue;

            if (ODataOperationDiagnostics.CheckAction(schema,
                source.Syntax, source.Text, serviceRoot, body.Text) is not {
                } finding)
                continue;
            // The finding span is body-relative (the parameter
            // document's coordinates) and is mapped onto the
            // body's request line.
            (diagnostics ??= []).Add(new(new(
                new(body.RequestLine, body.RequestColumn + finding.Span.Start),
                new(body.RequestLine, body.RequestColumn + finding.Span.End)),
                finding.Message, 2));
        }
        return diagnostics?.ToArray() ?? [];
    }

    private Task SendDiagnosticsAsync(string uri, OpenSnapshot document)
    {
        // Syntax diagnostics come first. When there are no semantic ones, the syntax array is sent
        // as is instead of a copy.
        var diagnostics = document.SemanticDiagnostics.Length == 0
            ? document.SyntaxDiagnostics
            : [.. document.SyntaxDiagnostics, .. document.SemanticDiagnostics];
        // The snapshot version travels with the notification, so the client can tie the
        // diagnostics to the text they were computed from.
        return this.rpc.NotifyWithParameterObjectAsync(
            "textDocument/publishDiagnostics",
            new DiagnosticsNotification(uri, diagnostics,
                document.Version));
    }

    [JsonRpcMethod("textDocument/hover", UseSingleObjectParameterDeserialization = true)]
    public async Task<HoverResult?> Hover(CompletionRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Resolves the caret to a target, the index of the path segment under it and the offset in
        // the target's text. A missing schema or environment, or a failed lookup, gives no hover.
        if (this.schema is not { } schema ||
            this.environment is not { } selected ||
            !TryGetRequestPosition(request, selected, out var target, out var pathIndex,
                out var offset))
            return null;
        var source = target.Source;
        var segment = source.Syntax.Path[pathIndex].Name;
        // Caret on a resource segment: shows the segment text and the resource's display type.
        if (ContainsToken(segment, offset) &&
            schema.TryGetResource(segment.Slice(source.Text), out var resource))
            return new(target.Map(segment), new("plaintext", $"{segment.Slice(source.Text)}\n{resource.DisplayType}"));
        // Otherwise the caret may be on a member of the shape reached so far. Its text is
        // URL-unescaped before lookup, so an escaped name still matches.
        if (FindMember(schema, source, pathIndex, offset) is { } member)
        {
            var memberName = Uri.UnescapeDataString(member.Span.Slice(source.Text).ToString());
            // A navigation property wins over a column of the same name.
            if (ODataSchemaBinding.TryFindNavigation(member.Shape.NavigationProperties,
                    memberName.AsSpan(), out var navigation))
                return new(target.Map(member.Span), new("plaintext",
                    $"{memberName}\nRelated table: {new DataverseODataSchema.Resource(navigation.TargetType, navigation.IsCollection).DisplayType}"));
            if (ODataSchemaBinding.FindColumn(member.Shape.Columns, memberName.AsSpan()) is { } column)
            {
                var attribute = DataverseChoiceColumn.FromWireName(member.Shape.Name, memberName);
                DataverseColumnDetails? details = null;
                // Column details are read from a cache keyed by environment and attribute. They
                // are fetched only for entity shapes whose wire name maps to an attribute.
                if (this.columnDetails is not null && attribute is { } attributeName &&
                    member.Shape.IsEntity)
                {
                    var load = this.columnDetails.GetOrLoad((selected, attributeName));
                    details = load.Value;
                    // A miss with a load in flight waits at most 400 ms. On timeout the hover
                    // falls back to schema-only text, while cancellation still propagates.
                    if (details is null && load.Pending is { } pending)
                        try
                        {
                            await pending.WaitAsync(TimeSpan.FromMilliseconds(400), cancellationToken);
                            details = this.columnDetails.GetOrLoad((selected, attributeName)).Value;
                        }
                        catch (TimeoutException) { }
                    // The wait can span edits or an environment switch, so the hover is dropped
                    // unless the same environment is selected and the caret's line still holds the
                    // same target. This check also runs when no wait happened.
                    if (this.environment != selected ||
                        !this.documents.TryGetValue(request.TextDocument.Uri, out var hoverDocument) ||
                        !hoverDocument.Targets.TryGetValue(request.Position.Line, out var hoverTarget) ||
                        hoverTarget != target)
                        return null;
                }
                // Without an attribute mapping, the logical name is the wire name itself and no
                // Web API property line is added.
                var logicalName = attribute?.Column ?? memberName;
                List<string> lines =
                [
                    string.IsNullOrWhiteSpace(details?.DisplayName)
                        ? logicalName
                        : $"{details.DisplayName} ({logicalName})",
                    $"Type: {column.Type}",
                ];
                // Example: AttributeType 'Lookup' with column type 'Guid' turns the second line
                // into 'Type: Lookup (Guid)'.
                if (!string.IsNullOrWhiteSpace(details?.AttributeType))
                    lines[1] = $"Type: {details.AttributeType} ({column.Type})";
                if (attribute is { } owningTable)
                    lines.Add($"Table: {owningTable.Table}");
                if (!string.IsNullOrWhiteSpace(details?.SchemaName) &&
                    details.SchemaName != logicalName)
                    lines.Add($"Schema name: {details.SchemaName}");
                if (logicalName != memberName)
                    lines.Add($"Web API property: {memberName}");
                // Known levels get friendlier wording, for example ApplicationRequired becomes
                // 'Business required'; any other value is shown verbatim.
                if (!string.IsNullOrWhiteSpace(details?.RequiredLevel))
                    lines.Add("Required level: " + details.RequiredLevel switch
                    {
                        "None" => "Optional",
                        "ApplicationRequired" => "Business required",
                        "SystemRequired" => "System required",
                        var level => level,
                    });
                // Shown only when both flags are known. For example, creatable but not updatable
                // reads 'Writable on create'.
                if (details is { ValidForCreate: { } creates, ValidForUpdate: { } updates })
                    lines.Add((creates, updates) switch
                    {
                        (true, true) => "Writable on create and update",
                        (true, false) => "Writable on create",
                        (false, true) => "Writable on update",
                        _ => "Read-only",
                    });
                // The leading newline plus the join separator leaves a blank line before the
                // description.
                if (!string.IsNullOrWhiteSpace(details?.Description))
                    lines.Add("\n" + details.Description);
                return new(target.Map(member.Span), new("plaintext", string.Join("\n", lines)));
            }
        }
        // An integer literal in a filter may be a choice value; the hover shows the option whose
        // inserted text equals the literal exactly.
        if (this.choices is not null && FindWord(source.Text, offset) is { } literal)
        {
            if (int.TryParse(literal.Slice(source.Text), out _))
            {
                if (ODataFilterCompletion.Find(source.Syntax, source.Text, pathIndex,
                        literal.End) is { } filter)
                {
                    var choice = filter.GetItems(schema, source.Text, literal.End,
                        this.GetChoiceOptions).FirstOrDefault(item =>
                            string.Equals(item.NewText,
                                literal.Slice(source.Text).ToString(), StringComparison.Ordinal));
                    // A match is recognized by a non-null Name; when nothing matches there is no
                    // hover.
                    if (choice.Name is not null)
                        return new(target.Map(literal), new("plaintext", $"{choice.Name} ({choice.NewText})"));
                }
            }
        }
        return null;
    }

    [JsonRpcMethod("textDocument/signatureHelp", UseSingleObjectParameterDeserialization = true)]
    public SignatureHelpResult? SignatureHelp(CompletionRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Signature help is offered only for GET requests.
        if (this.schema is not { } schema ||
            this.environment is not { } selected ||
            !TryGetRequestPosition(request, selected, out var target, out var start, out var offset) ||
            !ODataOperationCompletion.IsGet(target.Method))
            return null;
        var syntax = target.Source.Syntax;
        var text = target.Text;
        for (var pathIndex = start; pathIndex < syntax.Path.Count; pathIndex++)
        {
            var segment = syntax.Path[pathIndex];
            // Picks the first segment, from the caret's segment onward, whose argument list holds
            // the caret: after its start, up to its end, but not just past a closing parenthesis.
            // Example: with arguments at 5..12 and text[11] == ')', offset 11 is inside and offset
            // 12 is not.
            if (segment.Arguments is not { } arguments ||
                offset <= arguments.Start || offset > arguments.End ||
                offset == arguments.End && arguments.End > 0 && text[arguments.End - 1] == ')')
                continue;
            // Without a resolvable receiver there are no overloads, and the method returns instead
            // of trying later segments.
            if (!ODataParameterValues.TryReceiver(schema, syntax, text, start, pathIndex,
                    out var receiver))
                return null;
            var name = segment.Name.Slice(text).ToString();
            // Named arguments are collected with unescaped names so they compare equal to declared
            // parameter names.
            var named = (segment.ArgumentExpressions ?? [])
                .Where(argument => argument.Kind == ODataExpressionKind.NamedArgument)
                .Select(argument => (Name: Uri.UnescapeDataString(argument.Left!.Head.Slice(text).ToString()), Span: argument.Span))
                .ToArray();
            // The active name belongs to the named argument whose span holds the caret, or is null
            // when none does.
            var activeName = named.FirstOrDefault(argument =>
                argument.Span.ContainsCaret(offset)).Name;
            // Overloads that declare more of the already-named
            // arguments come first.
            var signatures = ODataParameterValues.Signatures(schema, name, receiver, true)
                .Take(100)
                .OrderByDescending(operation =>
                    named.Count(argument => Array.Exists(operation.Parameters,
                        parameter => parameter.Name == argument.Name)))
                .Select(operation =>
                {
                    // The active parameter is the one named at the caret, or else the first one
                    // not yet named. Example: parameters (a, b, c) with a named and the caret
                    // elsewhere make b active. If every parameter is named, the index falls back
                    // to 0.
                    var active = Array.FindIndex(operation.Parameters,
                        parameter => parameter.Name == activeName);
                    if (active < 0)
                        active = Array.FindIndex(operation.Parameters,
                            parameter => !named.Any(argument => argument.Name == parameter.Name));
                    var parameters = operation.Parameters.Select(parameter =>
                        new SignatureParameter($"{parameter.Name}: {parameter.Type}{(parameter.Optional ? " (optional)" : "")}"))
                        .ToArray();
                    return new Signature($"{name}({string.Join(", ", parameters.Select(parameter => parameter.Label))})",
                        parameters, Math.Max(0, active));
                })
                .ToArray();
            // The top-ranked overload is reported as active, with its own active parameter. Only
            // the first 100 overloads are ranked, and ties keep their order because the sort is
            // stable.
            return signatures.Length == 0
                ? null
                : new(signatures, 0, signatures[0].ActiveParameter);
        }
        return null;
    }

    [JsonRpcMethod("textDocument/documentSymbol", UseSingleObjectParameterDeserialization = true)]
    public object[] DocumentSymbols(DocumentRequest request, CancellationToken cancellationToken)
    {
        if (!this.TryGetOpenDocument(request.TextDocument, out var document))
            return [];

        // Sections refer to lines by index into this array.
        var lines = DocumentLines(document.Text);
        var symbols = new List<object>(document.Sections.Length);
        foreach (var section in document.Sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var endLine = Math.Clamp(section.EndLine - 1, section.Line, lines.Length - 1);
            while (endLine > section.Line && string.IsNullOrWhiteSpace(lines[endLine]))
                endLine--;

            // The name column is the indentation width of the section's first line; a blank first
            // line has nothing to select, so the section is skipped.
            var nameColumn = lines[section.Line].Length - lines[section.Line].AsSpan().TrimStart().Length;
            if (lines[section.Line].Length <= nameColumn)
                continue;

            var line = lines[section.Line][nameColumn..];
            var name = section.Name.Length == 0 ? line : section.Name;
            // The selection covers the method token from the name column, cut at line end.
            // Example: '  GET accounts' selects columns 2 to 5.
            var selection = new Range(
                new(section.Line, nameColumn),
                new(section.Line, Math.Min(nameColumn + section.Method.Length, lines[section.Line].Length)));
            // Without hierarchicalSymbols, flat SymbolInformation entries are returned. Kind 12 is
            // the LSP Function symbol kind.
            if (!this.hierarchicalSymbols)
            {
                symbols.Add(new SymbolInformation(name, 12,
                    new SymbolLocation(request.TextDocument.Uri, selection)));
                continue;
            }
            // The full range runs from column 0 of StartLine to the end of the trimmed last line.
            // Detail repeats the request line only when the section has its own name.
            symbols.Add(new DocumentSymbol(name,
                section.Name.Length == 0 ? "" : line, 12,
                new(new(section.StartLine, 0), new(endLine, lines[endLine].Length)),
                selection));
        }
        return symbols.ToArray();
    }

    [JsonRpcMethod("textDocument/foldingRange", UseSingleObjectParameterDeserialization = true)]
    public FoldingRange[] FoldingRanges(DocumentRequest request, CancellationToken cancellationToken)
    {
        if (!this.TryGetOpenDocument(request.TextDocument, out var document))
            return [];

        var folds = new List<FoldingRange>();
        // Walks expand options recursively. Only closed groups fold, and nested groups are visited
        // even when the outer one fits on one line.
        void AddGroups(IReadOnlyList<ODataQueryOption> query, RequestTarget target)
        {
            foreach (var option in query)
            {
                if (option.Kind != ODataOptionKind.Expand)
                    continue;
                foreach (var item in option.Projection ?? [])
                    if (item.Group is { IsClosed: true } group)
                    {
                        // The range starts one character before the group span and folds only when
                        // it covers more than one line.
                        var body = target.Map(new(group.Span.Start - 1, group.Span.End));
                        if (body.End.Line > body.Start.Line)
                            folds.Add(new(body.Start.Line, body.End.Line, "region"));
                        AddGroups(group.Options, target);
                    }
            }
        }
        foreach (var (line, target) in document.Targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A request listed under several lines is folded once, from the entry for its first
            // part.
            if (line == target.Parts[0].Line)
                AddGroups(target.Source.Syntax.Query, target);
        }
        return folds.ToArray();
    }

    [JsonRpcMethod("textDocument/codeAction", UseSingleObjectParameterDeserialization = true)]
    public CodeAction[] CodeActions(CodeActionRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!this.TryGetOpenDocument(request.TextDocument, out var document) ||
            !document.Targets.TryGetValue(request.Range.Start.Line, out var target))
            return [];

        var source = target.Source;
        var result = new List<CodeAction>();
        // First fix: the URL's only syntax error is the missing closing parenthesis, and it
        // overlaps the requested range. Matching the exact message text ties this check to that
        // wording.
        if (source.Syntax.Errors is { Count: 1 } errors &&
            errors[0] is var error &&
            error.Message == "Missing closing parenthesis in the OData URL." &&
            Overlaps(request.Range, target.Map(error.Span)))
        {
            // The fix is offered only if the text with ')' appended parses and validates cleanly;
            // the insertion goes at the end of the target text.
            var fixedText = target.Text + ")";
            var fixedSyntax = ODataUrlSyntax.Parse(fixedText);
            if (fixedSyntax.Errors.Count == 0 &&
                ODataUrlValidation.FindError(fixedText, fixedSyntax) is null)
                Fix("Close the OData group", target.Map(new(target.Text.Length, target.Text.Length)), ")");
        }
        // Second fix: an unknown member under the range is replaced by a name guessed from the
        // member's shape, again recognized by exact message text.
        if (this.schema is { } schema &&
            this.environment is { } env &&
            ODataServiceRoot.TryLocate(source.Syntax, source.Text, env.OrganizationUrl,
                out var serviceRoot, out _) &&
            source.Bind(schema, serviceRoot) is { } bindError &&
            bindError.Message == "Unknown property, navigation property, or bound operation." &&
            Overlaps(request.Range, target.Map(bindError.Span)) &&
            FindMember(schema, source, serviceRoot, bindError.Span.Start) is { } member &&
            GuessName(bindError.Span.Slice(source.Text), member.Shape) is { } guess)
        {
            // The guess is kept only if the edited URL parses, validates and binds without error,
            // so the fix never swaps one error for another.
            var mutated = source.Text.Substring(0, bindError.Span.Start) + guess + source.Text.Substring(bindError.Span.End);
            var syntax = ODataUrlSyntax.Parse(mutated);
            if (syntax.Errors.Count == 0 &&
                ODataUrlValidation.FindError(mutated, syntax) is null &&
                new ODataSchemaBinding(schema, mutated).FindError(syntax, serviceRoot) is null)
                Fix($"Change to '{guess}'", target.Map(bindError.Span), guess);
        }
        return result.ToArray();

        // Edits carry the snapshot version, so the client can refuse them once the document has
        // changed.
        void Fix(string title, Range range, string text) => result.Add(new(title, "quickfix", new()
        {
            DocumentChanges = [new(new(request.TextDocument.Uri, document.Version), [new(range, text)])],
        }));
    }

    /// <summary>
    /// Passes the drop to ODataExplorerDropPlanner together with the loaded schema and the selected
    /// environment's organization URL.
    /// </summary>
    [JsonRpcMethod("branenia/odata/explorerDrop", UseSingleObjectParameterDeserialization = true)]
    public BraneNia.OData.ODataExplorerDropEdit[]? ExplorerDrop(BraneNia.OData.ODataExplorerDrop drop) =>
        ODataExplorerDropPlanner.Plan(drop, this.schema!, this.environment?.OrganizationUrl!);

    /// <summary>
    /// Assigning null first gives the out parameter a value on every path. The comparison is always
    /// true, so the result depends only on initialization, shutdown and the document lookup.
    /// </summary>
    private bool TryGetOpenDocument(DocumentIdentifier identifier,
        out OpenSnapshot document) =>
        (document = null!) is null && this.initialized && !this.shutdown &&
        this.documents.TryGetValue(identifier.Uri, out document!);
}
