/*
 * Opens the environment editor; true when the user saved. EnvironmentsChanged follows a save.
 */
namespace BraneNia.UI
{
    using System;
    using System.Threading.Tasks;

    internal interface IEnvironmentEditor
    {
        event EventHandler EnvironmentsChanged;

        Task<bool> EditEnvironmentsAsync(DataverseEnvironment newEnvironment = null);
    }
}
