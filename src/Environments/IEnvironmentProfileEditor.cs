/*
 * The saved environment profiles as the back end keeps them (`branenia backend serve`): read the catalog
 * {revision, current, profiles}, save it back, test an unsaved profile, sign in to and out of a saved one.
 * Profiles travel as the back end's JSON, so fields this side does not edit are kept.
 */
namespace BraneNia.Environments
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;

    internal interface IEnvironmentProfileEditor
    {
        Task<JObject> ReadCatalogAsync(CancellationToken cancellationToken);
        Task<JObject> SaveAsync(JToken revision, JArray profiles, string current, CancellationToken cancellationToken);
        /// <summary>Signs in with the draft profile and answers the signed-in principal.</summary>
        Task<string> TestAsync(JObject profile, IntPtr ownerWindow, Action<string> instructions, CancellationToken cancellationToken);
        Task<string> SignInAsync(string environment, string organizationUrl, IntPtr ownerWindow, Action<string> instructions, CancellationToken cancellationToken);
        Task SignOutAsync(string environment, CancellationToken cancellationToken);
    }
}
