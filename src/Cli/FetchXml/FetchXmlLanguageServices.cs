/*
 * Parses XML text into a syntax tree and gathers diagnostics in stages, each running only if the
 * earlier ones found nothing. The stages are parser errors, then leftover content after the root
 * element, then grammar validation. Grammar checks therefore see only well-formed input, and each
 * diagnostic records the offset and length of the offending node.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Microsoft.Language.Xml;

namespace BraneNia.Cli.FetchXml;

internal sealed record FetchXmlDiagnostic(string Code, int Start, int Length, string Message);

internal sealed record FetchXmlDocument(XmlDocumentSyntax Root, IReadOnlyList<FetchXmlDiagnostic> Diagnostics)
{
    internal static FetchXmlDocument Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var root = Parser.ParseText(source);
        var diagnostics = new List<FetchXmlDiagnostic>();

        // Walking into trivia also reports errors that sit inside whitespace or comment trivia.
        foreach (var node in root.DescendantNodesAndTokensAndSelf(descendIntoTrivia: true))
        {
            foreach (var diagnostic in node.GetDiagnostics())
            {
                AddDiagnostic(diagnostics, node, "XML:" + diagnostic.ErrorID, diagnostic.GetDescription());
            }
        }

        // FullWidth > 0 ignores an empty skipped-token node, so only real trailing content is
        // flagged.
        if (diagnostics.Count == 0 && root.SkippedTokens is { } skippedTokens && skippedTokens.FullWidth > 0)
        {
            AddDiagnostic(diagnostics, skippedTokens, "XML:UnexpectedContent", "Unexpected content after the root element.");
        }

        if (diagnostics.Count == 0)
        {
            FetchXmlGrammar.Validate(root, diagnostics);
        }

        return new FetchXmlDocument(root, diagnostics.ToArray());
    }

    internal static void AddDiagnostic(List<FetchXmlDiagnostic> diagnostics, SyntaxNode node, string code, string message)
    {
        // Span excludes leading and trailing trivia, so the reported range covers only the node's
        // own text.
        var span = node.Span;
        diagnostics.Add(new FetchXmlDiagnostic(code, span.Start, span.Length, message));
    }
}
