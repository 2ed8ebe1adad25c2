/*
 * Contract for asynchronously getting the currently selected Dataverse environment.
 */
using System.Threading.Tasks;

using BraneNia.Environments;

namespace BraneNia.Environments
{
	internal interface IEnvironmentSelection
	{
		Task<DataverseEnvironment> GetSelectedEnvironmentAsync();
	}
}
