namespace BraneNia.Connections;

public enum AppCredentialKind
{
    Federated = 1,
    Certificate = 2,
    ClientSecret = 3,
}

public enum AppSecretSource
{
    EnvironmentVariable = 1,
    WindowsCredentialManager = 2,
}
