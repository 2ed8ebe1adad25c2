/*
 * Defines the saved profile catalog, with a revision GUID, an optional Current value, the profiles
 * and optional VsixImports. It also defines the exceptions raised for connection and sign-in
 * failures.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace BraneNia.Connections;

public sealed record ProfileCatalog(Guid Revision, string? Current, EnvironmentProfile[] Profiles)
{
    /// <summary>
    /// Omitted from written JSON when null, so a catalog without imports carries no such key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? VsixImports { get; init; }
}
public class ConnectionException : Exception
{
    public ConnectionException(string message)
        : base(message) { }
}
/// <summary>
/// Deriving from OperationCanceledException lets handlers that catch cancellation treat a cancelled
/// sign-in the same way.
/// </summary>
public sealed class SignInCancelledException : OperationCanceledException
{
    public SignInCancelledException() : base("Sign-in was cancelled.") { }
}
public sealed class SignInRequiredException : ConnectionException
{
    public SignInRequiredException() : base("Interactive sign-in is required.") { }
}
public sealed class WamSignInException : ConnectionException
{
    public WamSignInException()
        : base("WAM sign-in failed. Check the app registration's Windows broker redirect URI and tenant policy, or use --method browser.") { }
}
