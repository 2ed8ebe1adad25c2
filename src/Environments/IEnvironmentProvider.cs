/*
 * Contract for listing available environments and for reading or changing the active one; both
 * active-environment calls take a flag that says whether interaction is allowed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using BraneNia.Environments;

namespace BraneNia.Environments
{
    public interface IEnvironmentProvider
    {
        Task<DataverseEnvironment> GetActiveEnvironmentAsync(Boolean allowInteraction);
        Task<IList<DataverseEnvironment>> GetAvailableEnvironmentsAsync();
        Task SetActiveEnvironmentAsync(DataverseEnvironment environment, bool allowInteraction);
    }
}
