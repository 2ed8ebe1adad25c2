namespace BraneNia.Connections;

public sealed record AccessTokenLease(string Value, DateTimeOffset ExpiresOn)
{
    public string? Principal { get; init; }
}

public interface IEnvironmentAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(EnvironmentProfile profile, CancellationToken cancellationToken);
    Task<AccessTokenLease> GetTokenLeaseAsync(EnvironmentProfile profile, CancellationToken cancellationToken);
}

public enum InteractiveSignInMethod
{
    Default,
    SystemBrowser,
    WindowsBroker,
    DeviceCode,
}

public interface IEnvironmentAuthentication : IEnvironmentAccessTokenProvider
{
    Task SignInAsync(
        EnvironmentProfile profile, InteractiveSignInMethod method, Func<string, Task> showInstructions,
        CancellationToken cancellationToken, nint owner = 0);
    Task SignOutAsync(EnvironmentProfile profile, CancellationToken cancellationToken);
}

public interface IDataverseConnection
{
    Task<WhoAmIResult> WhoAmIAsync(EnvironmentProfile profile, CancellationToken cancellationToken);
}
