/*
 * Immutable location of one target part. Line and Column place it in the parsed text, while Offset
 * and Length index into the request's target string.
 */
namespace BraneNia.OData
{
	/// <summary>Location of one part of a request target.</summary>
	internal readonly struct ODataTargetPart
	{
		public ODataTargetPart(int line, int column, int offset, int length, int trailingWhitespace = 0)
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
}
