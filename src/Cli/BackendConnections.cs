/*
 * Caches one access token per environment profile in memory and routes Web API calls through that
 * cache. Each profile gets a Session whose one-slot semaphore serializes token refresh, sign-in
 * and sign-out, so concurrent callers for the same profile wait for a single acquisition. Profiles
 * with app authentication get a new MSAL provider on each refresh, and the others use the injected
 * user-authentication factory. SendAsync passes this object to DataverseWebApi as its token source
 * and drops the cached token after a 401.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.Connections;

namespace BraneNia.Cli
{
    /// <summary>Backend integration point. Tokens are memory-only and isolated by environment.</summary>
    sealed class BackendConnections : IEnvironmentAccessTokenProvider
    {
        readonly HttpClient _http;
        readonly Func<EnvironmentProfile, IEnvironmentAuthentication> _userAuthentication;
        readonly ConcurrentDictionary<EnvironmentProfile, Session> _sessions = new();

        public BackendConnections(
            HttpClient http, Func<EnvironmentProfile, IEnvironmentAuthentication> userAuthentication)
        {
            _http = http;
            _userAuthentication = userAuthentication;
        }

        /// <summary>The single-flight, memory-only token cache, shared with the Web API client.</summary>
        public async Task<string> GetAccessTokenAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
            => (await GetTokenLeaseAsync(profile, cancellationToken)).Value;

        public async Task<AccessTokenLease> GetTokenLeaseAsync(
            EnvironmentProfile profile, CancellationToken cancellationToken)
        {
            // Sessions are created on first use and are not removed here. Which profiles share a
            // session follows EnvironmentProfile's equality.
            Session session = _sessions.GetOrAdd(profile, _ => new());
            await session.Gate.WaitAsync(cancellationToken);
            try
            {
                AccessTokenLease? current = session.Token;
                // Reuse needs more than two minutes of validity left: a token expiring in 90
                // seconds is replaced, while one expiring in 3 minutes is returned as is.
                if (current is not null && current.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(2)) return current;
                AppAuthenticationProfile? app = profile.AppAuthentication;
                IEnvironmentAccessTokenProvider provider = app is null
                    ? _userAuthentication(profile)
                    : AppCredentialConfiguration.CreateTokenProvider(_http, app);
                // If the provider throws, the old lease stays in place and finally still releases
                // the gate.
                session.Token = await provider.GetTokenLeaseAsync(profile, cancellationToken);
                return session.Token;
            }
            finally
            {
                session.Gate.Release();
            }
        }

        public async Task<HttpResponseMessage> SendAsync(
            EnvironmentProfile profile, HttpRequestMessage request, CancellationToken cancellationToken,
            string? expectedPrincipal = null, Func<Task>? readyToSend = null)
        {
            var response = await new DataverseWebApi(_http, this)
                .SendAsync(profile, request, cancellationToken, expectedPrincipal, readyToSend);
            // TryGetValue is used instead of GetOrAdd, so a 401 never creates a session.
            if (response.StatusCode == HttpStatusCode.Unauthorized && _sessions.TryGetValue(profile, out Session? session))
                InvalidateTokenIfCurrent(session, request.Headers.Authorization?.Parameter);
            return response;

            static void InvalidateTokenIfCurrent(Session session, string? value)
            {
                // Compares against the bearer value actually sent. If a concurrent refresh already
                // stored a newer lease, CompareExchange leaves it alone, so only the rejected
                // token is cleared.
                AccessTokenLease? token = Volatile.Read(ref session.Token);
                if (token?.Value == value) Interlocked.CompareExchange(ref session.Token, null, token);
            }
        }

        public async Task SignInAsync(
            EnvironmentProfile profile, InteractiveSignInMethod method, nint owner,
            Func<string, Task> showInstructions, CancellationToken cancellationToken)
        {
            EnsureUserProfile(profile);
            Session session = _sessions.GetOrAdd(profile, _ => new());
            await session.Gate.WaitAsync(cancellationToken);
            try
            {
                // The cached token is cleared before the interactive flow, so a failed or
                // cancelled sign-in leaves no token and the next request acquires one again.
                session.Token = null;
                await _userAuthentication(profile).SignInAsync(profile, method, showInstructions, cancellationToken, owner);
            }
            finally
            {
                session.Gate.Release();
            }
        }

        public async Task SignOutAsync(EnvironmentProfile profile, CancellationToken cancellationToken)
        {
            Session session = _sessions.GetOrAdd(profile, _ => new());
            await session.Gate.WaitAsync(cancellationToken);
            try
            {
                session.Token = null;
                // App-only profiles just drop the cached lease, because there is no user sign-in
                // to end.
                if (profile.AppAuthentication is null)
                    await _userAuthentication(profile).SignOutAsync(profile, cancellationToken);
            }
            finally
            {
                session.Gate.Release();
            }
        }

        static void EnsureUserProfile(EnvironmentProfile profile)
        {
            if (profile.AppAuthentication is not null)
                throw new ConnectionConfigurationException("This profile uses app-only authentication.");
        }

        sealed class Session
        {
            /// <summary>
            /// This is a field rather than a property so that Volatile.Read and
            /// Interlocked.CompareExchange can take it by ref. Writes made under Gate are plain
            /// assignments.
            /// </summary>
            public AccessTokenLease? Token;
            public readonly SemaphoreSlim Gate = new(1, 1);
        }
    }
}
