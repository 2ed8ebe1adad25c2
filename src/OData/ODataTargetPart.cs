/*
 * Immutable position of one part of a request target: line, column, offset, length, and a trailing
 * whitespace count that defaults to zero.
 */
using System.Text.Json;

namespace BraneNia.OData;

internal readonly struct ODataTargetPart
{
    public ODataTargetPart(
        int line,
        int column,
        int offset,
        int length,
        int trailingWhitespace = 0)
    {
        Line = line;
        Column = column;
        Offset = offset;
        Length = length;
        TrailingWhitespace = trailingWhitespace;
    }

    public int Line { get; }

    public int Column { get; }

    public int Offset { get; }

    public int Length { get; }

    public int TrailingWhitespace { get; }
}
