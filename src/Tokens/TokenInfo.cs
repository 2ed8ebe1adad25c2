/*
 * One token found in a string: its text and where it stands.
 */
namespace BraneNia.Tokens
{
	public sealed record TokenInfo(string Token, int Index, int Length);
}
