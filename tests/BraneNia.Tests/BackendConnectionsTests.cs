/*
 * Drives BackendConnections with a fake sign-in that counts its calls and hands out leases of a
 * fixed lifetime, so each test reads the cache's behaviour from the call count. One test checks
 * that a lease is reused while its expiry is far off and fetched anew when it is close; the other
 * sends a request through an HTTP handler that always answers 401 and checks that the token is
 * dropped afterwards.
 */
using System.Net;
using BraneNia.Cli;
using BraneNia.Connections;

namespace BraneNia.Tests;

/// <summary>BackendConnections' memory-only token cache, over a counting sign-in and a Web API that answers 401.</summary>
public sealed class BackendConnectionsTests
{
    private static readonly EnvironmentProfile Profile = new("dev", new Uri("https://contoso.crm.example.test"));

    [Fact]
    public async Task ReusesTheTokenUntilTwoMinutesBeforeExpiry()
    {
        var signIn = new CountingSignIn(TimeSpan.FromHours(1));
        var connections = new BackendConnections(new HttpClient(), _ => signIn);
        // The one-hour lease comes back as the same object on the second call, so the sign-in ran
        // only once.
        Assert.Same(await connections.GetTokenLeaseAsync(Profile, default), await connections.GetTokenLeaseAsync(Profile, default));
        Assert.Equal(1, signIn.Calls);

        var shortLived = new CountingSignIn(TimeSpan.FromMinutes(1));
        connections = new BackendConnections(new HttpClient(), _ => shortLived);
        // A lease that expires a minute from now is not reused: each call signs in again, giving
        // token1 and token2 as two different leases.
        Assert.NotSame(await connections.GetTokenLeaseAsync(Profile, default), await connections.GetTokenLeaseAsync(Profile, default));
        Assert.Equal(2, shortLived.Calls);
    }

    [Fact]
    public async Task UnauthorizedAnswerDropsTheToken()
    {
        var signIn = new CountingSignIn(TimeSpan.FromHours(1));
        var connections = new BackendConnections(new HttpClient(new Unauthorized()), _ => signIn);
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/data/v9.2/WhoAmI");
        using var response = await connections.SendAsync(Profile, request, default);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // The relative path was resolved against the profile's organization URL, as read back here
        // from the request itself.
        Assert.Equal(new Uri("https://contoso.crm.example.test/api/data/v9.2/WhoAmI"), request.RequestUri);
        await connections.GetTokenLeaseAsync(Profile, default);
        // SendAsync signed in once, and after the 401 the cached lease is not reused although most
        // of its hour remained, so the next lease takes a second sign-in.
        Assert.Equal(2, signIn.Calls);
    }

    /// <summary>A sign-in that hands out a new token of this lifetime each time it is asked.</summary>
    internal sealed class CountingSignIn(TimeSpan lifetime) : IEnvironmentAuthentication
    {
        public int Calls;

        /// <summary>
        /// ++Calls runs before the string is built, so the first token is token1; each lease
        /// expires its lifetime after the moment it is made.
        /// </summary>
        public Task<AccessTokenLease> GetTokenLeaseAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
            => Task.FromResult(new AccessTokenLease("token" + ++Calls, DateTimeOffset.UtcNow + lifetime));
        public Task<string> GetAccessTokenAsync(EnvironmentProfile profile, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task SignInAsync(EnvironmentProfile profile, InteractiveSignInMethod method, Func<string, Task> showInstructions,
            CancellationToken cancellationToken, nint owner = 0) => throw new NotSupportedException();
        public Task SignOutAsync(EnvironmentProfile profile, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class Unauthorized : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
    }
}
