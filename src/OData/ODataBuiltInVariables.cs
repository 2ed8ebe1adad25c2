/*
 * Maps built-in variable names (ordinal, case-sensitive) to a value factory and a description.
 * Calling the "$guid" factory returns a new hyphenated GUID each time.
 */
using System;
using System.Collections.Generic;

namespace BraneNia.OData
{
    internal static class ODataBuiltInVariables
    {
        public static IReadOnlyDictionary<string, (Func<string> Value, string Description)> All { get; }
            = new Dictionary<string, (Func<string>, string)>(StringComparer.Ordinal)
            {
                ["$guid"] = (() => Guid.NewGuid().ToString("D"), "Generates a fresh GUID for each use when the request is sent.")
            };
    }
}
