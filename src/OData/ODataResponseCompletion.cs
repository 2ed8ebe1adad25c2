namespace BraneNia.OData;

/// <summary>Candidate value following a complete response reference.</summary>
internal readonly record struct ODataResponseCompletion(string Text, string Type);
