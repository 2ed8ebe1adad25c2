/*
 * Builds app-only sign-in settings from environment variables and turns them into an MSAL token
 * provider. CreateProfile reads the client and tenant GUIDs for a credential prefix.
 * CreateTokenProvider then reads the secret, certificate path or federated token file for that
 * prefix, either from the environment or from a referenced secret source, and hands it to
 * MsalAppTokenProvider. ReadId performs all GUID reads: it treats an unset variable as absent and
 * rejects any set value that is not a non-empty GUID.
 */
using System;
using System.Security;
using BraneNia.Connections;

namespace BraneNia.Cli
{
    static class AppCredentialConfiguration
    {
        public static AppAuthenticationProfile CreateProfile(AppCredentialKind kind, string prefix)
        {
            if (prefix is null) throw new ConnectionConfigurationException("Specify --credentials <prefix> with --auth.");
            prefix = AppAuthenticationProfile.ValidateCredentials(prefix);
            Guid clientId = RequireId(prefix + "_CLIENT_ID");
            // The fallback applies only when the prefix variable is unset. With prefix APP and
            // APP_TENANT_ID unset, BRANENIA_TENANT_ID becomes required, but a malformed
            // APP_TENANT_ID throws inside ReadId instead.
            Guid tenantId = ReadId(prefix + "_TENANT_ID") ?? RequireId("BRANENIA_TENANT_ID");
            return new(kind, clientId, tenantId, prefix, null, null);
        }

        public static IEnvironmentAccessTokenProvider CreateTokenProvider(
            System.Net.Http.HttpClient http,
            AppAuthenticationProfile profile,
            Func<string, string?>? readEnvironment = null,
            Func<string, string?>? readWindowsCredential = null)
        {
            readEnvironment ??= ReadCredentialVariable;
            readWindowsCredential ??= WindowsCredentialReader.ReadPassword;
            // The suffix follows the kind, so prefix APP with a certificate gives
            // APP_CLIENT_CERTIFICATE_PATH, and an unlisted kind throws.
            string credentialName = profile.Credentials + profile.Kind switch
            {
                AppCredentialKind.Federated => "_FEDERATED_TOKEN_FILE",
                AppCredentialKind.Certificate => "_CLIENT_CERTIFICATE_PATH",
                AppCredentialKind.ClientSecret => "_CLIENT_SECRET",
                _ => throw new ArgumentOutOfRangeException(nameof(profile))
            };
            AppSecretReference? reference = profile.SecretReference;
            // Only a client secret with a reference reads through ReadSecret, which throws on its
            // own when blank. Otherwise a configured certificate store path wins over the
            // environment variable.
            string? credential = profile.Kind == AppCredentialKind.ClientSecret && reference is not null
                ? ReadSecret(reference, readEnvironment, readWindowsCredential)
                : profile.CertificateStorePath ?? readEnvironment(credentialName);
            // The error always names the environment variable, even when the blank value came from
            // the store path.
            if (string.IsNullOrWhiteSpace(credential))
                throw new MissingAppCredentialException(new(AppSecretSource.EnvironmentVariable, credentialName));
            // A password is read only for certificates. Read from the environment it may stay
            // null, whereas a referenced secret must be non-blank.
            string? passwordCredential = profile.Kind != AppCredentialKind.Certificate ? null
                : reference is null
                    ? readEnvironment(profile.Credentials + "_CLIENT_CERTIFICATE_PASSWORD")
                    : ReadSecret(reference, readEnvironment, readWindowsCredential);

            return new MsalAppTokenProvider(
                http,
                profile.ClientId,
                profile.TenantId,
                profile.Kind,
                credential,
                passwordCredential);
        }

        static string? ReadCredentialVariable(string name)
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (value is not null || !OperatingSystem.IsWindows()
                || Environment.GetEnvironmentVariable("BRANENIA_VS_HOST") != "1") return value;
            // Visual Studio does not refresh its long-lived startup process after IT
            // changes a user environment variable. Reload just this value from the
            // persistent user profile only for the Host it owns.
            try { return Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User); }
            catch (SecurityException) { return null; }
        }

        /// <summary>
        /// Environment references go through readEnvironment, which may fall back to the user
        /// profile, and every other source goes to readWindowsCredential. A blank value throws with
        /// the reference, so the error names where the secret was looked for.
        /// </summary>
        static string ReadSecret(
            AppSecretReference reference, Func<string, string?> readEnvironment, Func<string, string?> readWindowsCredential)
        {
            string? value;
            if (reference.Source == AppSecretSource.EnvironmentVariable)
            {
                value = readEnvironment(reference.Name);
                return string.IsNullOrWhiteSpace(value) ? throw new MissingAppCredentialException(reference) : value;
            }

            value = readWindowsCredential(reference.Name);
            return string.IsNullOrWhiteSpace(value) ? throw new MissingAppCredentialException(reference) : value!;
        }

        static Guid RequireId(string variable)
            => ReadId(variable)
                ?? throw new ConnectionConfigurationException($"Set {variable} explicitly for app-only authentication.");

        public static Guid? ReadId(string variable)
        {
            string? value = Environment.GetEnvironmentVariable(variable);
            if (value is null) return null;
            // Unparsable text and Guid.Empty are both rejected, so an all-zero value is a
            // configuration error rather than a missing one.
            if (Guid.TryParse(value, out Guid id) && id != Guid.Empty) return id;
            throw new ConnectionConfigurationException(
                $"Set {variable} to its Microsoft Entra GUID. See the CLI README for registration steps.");
        }
    }
}
