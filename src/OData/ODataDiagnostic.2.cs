using System;

namespace BraneNia.OData
{
    /// <summary>Span-based diagnostic with an optional replacement.</summary>
    internal readonly record struct ODataDiagnostic(int Start, int Length, string Message, string Replacement = null);
}
