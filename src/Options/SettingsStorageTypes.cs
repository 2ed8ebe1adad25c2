/*
 * Places where a setting can be stored; values start at 1, so a default zero matches no member.
 */
using System.ComponentModel;

namespace BraneNia.Options
{
	/// <summary>
	/// Available setting storage types
	/// </summary>
	public enum SettingsStorageTypes
	{
		[Description("Global (Visual Studio options)")]
		Options = 1,

		[Description("Solution (.sln) file")]
		Solution = 2,

		[Description("Project (.csproj) file")]
		Project = 3,

		[Description("Solution User Options (.suo) file")]
		SolutionUser = 4,

		/// <summary>
		/// Hidden from property browsers, but still usable in code.
		/// </summary>
		[Browsable(false)]
		[Description("Project (User)")]
		ProjectUser = 5,
	}
}
