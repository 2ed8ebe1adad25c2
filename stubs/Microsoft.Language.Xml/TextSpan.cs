// Stand-in for the XML syntax-tree package Microsoft.Language.Xml (GuiLabs.Language.Xml, not served by the package feed).
// Only the members this repository calls, written from those callers.
namespace Microsoft.Language.Xml
{
    /// <summary>A half-open range [Start, End) of UTF-16 offsets into the parsed text.</summary>
    public readonly struct TextSpan : System.IEquatable<TextSpan>
    {
        public TextSpan(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
        public int End => Start + Length;

        public static TextSpan FromBounds(int start, int end) => new TextSpan(start, end - start);

        /// <summary>True when the spans share a character, or when an empty one touches the other.</summary>
        internal bool OverlapsOrTouches(TextSpan other)
            => Length == 0 || other.Length == 0
                ? Start <= other.End && other.Start <= End
                : Start < other.End && other.Start < End;

        public bool Equals(TextSpan other) => Start == other.Start && Length == other.Length;
        public override bool Equals(object obj) => obj is TextSpan other && Equals(other);
        public override int GetHashCode() => Start * 31 + Length;
        public override string ToString() => "[" + Start + ".." + End + ")";
    }
}
