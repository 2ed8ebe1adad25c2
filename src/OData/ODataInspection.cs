using System;

namespace BraneNia.OData
{
    /// <summary>What a hover shows for a reference: where its value comes from, and a bounded preview.</summary>
    internal sealed record ODataInspection(string Source, string Preview)
    {
        public string? Description { get; init; }
        /// <summary>False when the preview is a message rather than the value.</summary>
        public bool IsValue { get; init; } = true;
        /// <summary>Tells whether the inspected captures are still the current ones.</summary>
        public Func<bool>? IsCurrent { get; init; }
    }
}
