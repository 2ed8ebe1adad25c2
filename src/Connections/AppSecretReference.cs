/*
 * Names where an app-only secret is kept, as a source plus a name. It rejects an undefined source,
 * a blank name or a name containing control characters.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace BraneNia.Connections;

public sealed record AppSecretReference
{
    [JsonConstructor]
    public AppSecretReference(AppSecretSource source, string name)
    {
        if (!Enum.IsDefined(source) || string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl))
        {
            throw new ConnectionConfigurationException("A secret reference requires a source and a valid name.");
        }
        // Environment variable names cannot contain '=', because it separates the name from the
        // value.
        if (source == AppSecretSource.EnvironmentVariable && name.Contains('='))
        {
            throw new ConnectionConfigurationException("The environment variable reference has an invalid name.");
        }
        Source = source;
        Name = name;
    }

    public AppSecretSource Source { get; }
    public string Name { get; }
}
