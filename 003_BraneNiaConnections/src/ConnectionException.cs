namespace BraneNia.Connections;

public class ConnectionConfigurationException : Exception
{
    public ConnectionConfigurationException(string message)
        : base(message) { }
}
public sealed class MissingAppCredentialException : ConnectionConfigurationException
{
    public AppSecretReference Reference { get; }
}
