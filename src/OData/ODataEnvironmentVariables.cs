/*
 * Reads a JSON object whose properties are named profiles, each an object of string variables, and
 * returns the variables of one selected profile. Parse checks the whole file before choosing. Any
 * bad profile, name or value returns an Invalid result with no variables, even when it lies in a
 * profile that was not selected. Missing and Invalid build empty results, the first without an
 * error and the second with one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraneNia.OData
{
    /// <summary>Variables of the selected environment profile, or the error that invalidated the file.</summary>
    internal sealed record ODataEnvironmentProfile(
        IReadOnlyDictionary<string, string> Variables, string? Error)
    {
        /// <summary>
        /// Set only when a profile was asked for by name and the file has none by that name. It
        /// stays false for a valid file read without a selection and for the results of Invalid and
        /// Missing.
        /// </summary>
        public bool ProfileMissing { get; init; }
    }

    /// <summary>
    /// Parses an environment file of named profiles whose variables are JSON strings.
    /// The variables of the selected profile come out as-is; a selected profile that
    /// does not exist is flagged, and the first validation error invalidates the file.
    /// </summary>
    internal static class ODataEnvironmentVariables
    {
        /// <summary>
        /// Variable names must be identifiers, the same form the `{{ }}` completion pattern
        /// accepts.
        /// </summary>
        private static readonly Regex VariableName = new(
            @"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static ODataEnvironmentProfile Parse(string json, string? selectedEnvironment)
        {
            // Profile names are compared ignoring case, both for duplicates and for the selection,
            // so `Dev` selects a profile named `dev`.
            Dictionary<string, IReadOnlyDictionary<string, string>> environments =
                new(StringComparer.OrdinalIgnoreCase);
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return Invalid("The root must be an object of environment profiles.");
                foreach (JsonProperty profile in document.RootElement.EnumerateObject())
                {
                    // empty or white-space names and non-object profiles invalidate the file
                    if (string.IsNullOrWhiteSpace(profile.Name) || profile.Value.ValueKind != JsonValueKind.Object)
                        return Invalid("Each environment profile must be an object of string variables.");
                    // Because of that comparer, `dev` and `DEV` in one file count as ambiguous,
                    // and repeated profile names are rejected here.
                    if (environments.ContainsKey(profile.Name))
                        return Invalid("The configuration contains ambiguous environment profile names.");
                    Dictionary<string, string> variables = new(StringComparer.Ordinal);
                    foreach (JsonProperty variable in profile.Value.EnumerateObject())
                    {
                        // Variable names compare by ordinal, so `Url` and `url` may both exist in
                        // one profile, while an exact repeat is rejected.
                        if (!VariableName.IsMatch(variable.Name) || variables.ContainsKey(variable.Name))
                            return Invalid("The configuration contains an invalid or duplicate variable name.");
                        if (variable.Value.ValueKind != JsonValueKind.String)
                            return Invalid("Environment variable values must be JSON strings.");
                        variables.Add(variable.Name, variable.Value.GetString() ?? "");
                    }
                    environments.Add(profile.Name, variables);
                }
            }
            catch (JsonException) { return Invalid("The file contains malformed JSON."); }
            // The selected variables are copied into a new ordinal dictionary, so the result holds
            // only that profile.
            Dictionary<string, string> selected = new(StringComparer.Ordinal);
            // A null selection yields no variables and no missing flag, while an unknown name
            // yields no variables with ProfileMissing set.
            bool selectedExists = selectedEnvironment is not null
                && environments.ContainsKey(selectedEnvironment);
            if (selectedExists)
                foreach (KeyValuePair<string, string> variable in environments[selectedEnvironment!])
                    selected.Add(variable.Key, variable.Value);
            return new ODataEnvironmentProfile(selected, null)
            {
                ProfileMissing = selectedEnvironment is not null && !selectedExists,
            };
        }

        /// <summary>
        /// Returns an empty ordinal dictionary with no error and ProfileMissing left false.
        /// </summary>
        public static ODataEnvironmentProfile Missing() => new(new Dictionary<string, string>(StringComparer.Ordinal), null);

        public static ODataEnvironmentProfile Invalid(string error) =>
            new(new Dictionary<string, string>(StringComparer.Ordinal), error);
    }
}
