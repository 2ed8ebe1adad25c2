/*
 * Exception types for invalid connection settings. The missing-credential variant picks its
 * message from the reference's source and keeps the reference for callers.
 */
namespace BraneNia.Connections;

public class ConnectionConfigurationException : Exception
{
    public ConnectionConfigurationException(string message)
        : base(message) { }
}
public sealed class MissingAppCredentialException : ConnectionConfigurationException
{
    public MissingAppCredentialException(AppSecretReference reference)
        : base(reference.Source == AppSecretSource.EnvironmentVariable
            ? $"Set the {reference.Name} environment variable to the app-only credential."
            : $"Store the app-only credential as the Windows credential '{reference.Name}'.") => Reference = reference;

    public AppSecretReference Reference { get; }
}
