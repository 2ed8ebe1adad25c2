namespace BraneNia.OData
{
	/// <summary>A source range and human-readable OData editor problem.</summary>
	internal readonly record struct ODataDiagnostic(int Start, int Length, string Message,
		string Replacement = null);
}
