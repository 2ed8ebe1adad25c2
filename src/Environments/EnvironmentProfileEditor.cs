/*
 * IEnvironmentProfileEditor over `branenia backend serve`: the operations catalog, save, test, signIn and
 * signOut. Sign-in uses the Windows account broker when Tools > Options > BraneNia says so, else the
 * system browser; the back end's "instructions" events are handed to the caller.
 */
namespace BraneNia.Environments
{
    using System;
    using System.ComponentModel.Composition;
    using System.Threading;
    using System.Threading.Tasks;
    using BraneNia.Options;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Imports the BackendServeConnection export, so the editor and the environment provider talk
    /// to the same back end.
    /// </summary>
    [Export(typeof(IEnvironmentProfileEditor))]
    internal sealed class EnvironmentProfileEditor : IEnvironmentProfileEditor
    {
        private readonly BackendServeConnection _backend;

        [ImportingConstructor]
        public EnvironmentProfileEditor(BackendServeConnection backend) => _backend = backend;

        /// <summary>
        /// When the answer has no catalog object, an empty one is returned.
        /// </summary>
        public async Task<JObject> ReadCatalogAsync(CancellationToken cancellationToken) =>
            (await _backend.SendAsync(new JObject { ["operation"] = "catalog" }, cancellationToken).ConfigureAwait(false))["catalog"] as JObject ?? new JObject();

        /// <summary>
        /// The revision is sent back exactly as it was read; the result is the catalog from the
        /// answer, or an empty object.
        /// </summary>
        public async Task<JObject> SaveAsync(JToken revision, JArray profiles, string current, CancellationToken cancellationToken) =>
            (await _backend.SendAsync(new JObject { ["operation"] = "save", ["revision"] = revision, ["profiles"] = profiles, ["current"] = current }, cancellationToken)
                .ConfigureAwait(false))["catalog"] as JObject ?? new JObject();

        /// <summary>
        /// The owner window handle travels as a 64-bit integer. The "message" of each instructions
        /// event goes to the callback, and a null callback ignores it.
        /// </summary>
        public async Task<string> TestAsync(JObject profile, IntPtr ownerWindow, Action<string> instructions, CancellationToken cancellationToken)
        {
            var answer = await _backend.SendAsync(new JObject
            {
                ["operation"] = "test",
                ["profile"] = profile,
                ["signInMethod"] = SignInMethod,
                ["ownerWindow"] = ownerWindow.ToInt64(),
            }, cancellationToken, progress => instructions?.Invoke((string)progress["message"])).ConfigureAwait(false);
            // A user draft signs in with a throw-away cache, so the back end answers its identity without a principal.
            return (string)answer["principal"] ?? (string)answer["identity"]?["userId"];
        }

        public async Task<string> SignInAsync(string environment, string organizationUrl, IntPtr ownerWindow, Action<string> instructions, CancellationToken cancellationToken)
        {
            var answer = await _backend.SendAsync(new JObject
            {
                ["operation"] = "signIn",
                ["environment"] = environment,
                ["organizationUrl"] = organizationUrl,
                ["signInMethod"] = SignInMethod,
                ["ownerWindow"] = ownerWindow.ToInt64(),
            }, cancellationToken, progress => instructions?.Invoke((string)progress["message"])).ConfigureAwait(false);
            // Null when the answer carries no principal.
            return (string)answer["principal"];
        }

        /// <summary>
        /// The answer is discarded, but an error event still throws from SendAsync.
        /// </summary>
        public Task SignOutAsync(string environment, CancellationToken cancellationToken) =>
            _backend.SendAsync(new JObject { ["operation"] = "signOut", ["environment"] = environment }, cancellationToken);

        /// <summary>
        /// Read at each call, so a change to the option applies to the next test or sign-in: "wam"
        /// or "browser".
        /// </summary>
        private static string SignInMethod => GeneralOptions.Instance.UseWindowsAccountManager ? "wam" : "browser";
    }
}
