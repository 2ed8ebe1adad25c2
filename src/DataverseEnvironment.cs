/*
 * One Dataverse environment as the Visual Studio side and the back end hand it around: its profile
 * name and organization URL. It is valid when the URL is an absolute https address; the Web API
 * root lies under it.
 */
using System;

namespace BraneNia
{
    public sealed record DataverseEnvironment
    {
        public string Name { get; init; }

        public string Url { get; init; }

        public bool IsValid => !string.IsNullOrWhiteSpace(Name) && OrganizationUri is not null;

        public Uri BaseServiceUrl => OrganizationUri is { } organization ? new Uri(organization, "/api/data/v9.2/") : null;

        private Uri OrganizationUri =>
            Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
    }
}
