/*
 * Declares the request and snapshot records of the OData language server. OpenSnapshot ties one
 * document version's text to its parsed targets, syntax diagnostics, action bodies and sections.
 * ActionBody translates document positions into offsets within its own text.
 */
using System;
using System.Collections.Generic;

namespace BraneNia.Cli;

internal sealed partial class ODataLanguageServer
{
    public sealed record EnvironmentSelection(string Name, string OrganizationUrl);

    public sealed record CompletionRequest(DocumentIdentifier TextDocument, Position Position);

    public sealed record FormattingRequest(DocumentIdentifier TextDocument, FormattingOptions Options);

    public sealed record FormattingOptions(int TabSize, bool InsertSpaces);

    public readonly record struct Position(int Line, int Character);

    sealed record OpenSnapshot(int Version, string Text, Dictionary<int, RequestTarget> Targets, Diagnostic[] SyntaxDiagnostics, ActionBody[] Bodies, RequestSection[] Sections)
    {
        /// <summary>
        /// Starts as an empty array and stays settable, so it can be replaced after the snapshot is
        /// built.
        /// </summary>
        public Diagnostic[] SemanticDiagnostics { get; set; } = Array.Empty<Diagnostic>();
    }

    readonly record struct ActionBody(int StartLine, int EndLine, string Text, RequestSource Source, int RequestLine, int RequestColumn)
    {
        /// <summary>Maps a document position inside this body to the offset of the start of its line and the offset of the position itself within <see cref="Text"/>.</summary>
        public bool TryLocate(Position position, out int start, out int offset)
        {
            start = 0;
            offset = 0;
            if (position.Line < StartLine || position.Line >= EndLine || position.Character < 0)
                return false;

            // Each iteration skips one newline; if the text runs out early, start stops at
            // Text.Length.
            for (int line = StartLine; line < position.Line; line++)
            {
                int newline = Text.IndexOf('\n', start);
                start = newline < 0 ? Text.Length : newline + 1;
            }

            int lineEnd = Text.IndexOf('\n', start);
            if (lineEnd < 0)
                lineEnd = Text.Length;
            // A Character equal to the line length is accepted as end of line. With StartLine 5,
            // Text "ab\ncd" and position (6,1), start is 3, lineEnd is 5 and offset is 4.
            if (position.Character > lineEnd - start)
                return false;

            offset = start + position.Character;
            return true;
        }
    }
}
