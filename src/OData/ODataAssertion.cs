namespace BraneNia.OData
{
    /// <summary>Equality assertion retained as source for cross-request references.</summary>
    internal sealed class ODataAssertion
    {
        public ODataAssertion(string expression, int line)
        {
            Expression = expression;
            Line = line;
        }

        public string Expression { get; }

        public int Line { get; }
    }
}
