/*
 * Carries one command read from the WPF client: an Id, an Operation, and optional fields that only
 * some operations fill, covering environment names, connection profiles, sign-in options and the
 * parts of a raw Web API call.
 */
using System;
using BraneNia.Connections;

namespace BraneNia.Cli
{
    /// <summary>A newline-delimited JSON command from the WPF client.</summary>
    internal sealed record BackendRequest
    {
        public Guid Id { get; init; }
        public string? Operation { get; init; }
        public string? Environment { get; init; }
        public string? NewName { get; init; }
        public string? ImportSource { get; init; }
        public string? OrganizationUrl { get; init; }
        public EnvironmentProfile? Profile { get; init; }
        public EnvironmentProfile[]? Profiles { get; init; }
        public Guid? Revision { get; init; }
        public string? Current { get; init; }
        public string? SignInMethod { get; init; }
        public string? ExpectedPrincipal { get; init; }
        public long? OwnerWindow { get; init; }

        /// <summary>Raw Web API request, performed with this connection's session.</summary>
        public string? Method { get; init; }
        public string? Path { get; init; }
        public string? Table { get; init; }
        /// <summary>
        /// Each header name maps to an array, so one header can carry several values.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string[]>? Headers { get; init; }
        public bool Upload { get; init; }
        public long? ContentLength { get; init; }
    }
}
