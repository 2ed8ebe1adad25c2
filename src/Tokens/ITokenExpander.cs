/*
 * CanExpand reports whether this expander handles a given token, and Expand returns that token's
 * replacement text.
 */
namespace BraneNia.Tokens
{
	/// <summary>
	/// Interface for a component that supports expanding tokens that have the same form as 
	/// project properties in Visual Studio
	/// </summary>
	public interface ITokenExpander
	{
		bool CanExpand(string token);
		string Expand(string token);
	}
}
