/*
 * Expands every token in a string, or lists the tokens found in it.
 */
using System.Collections.Generic;

namespace BraneNia.Tokens
{
	public interface ITokenExpanderService
	{
		string ExpandTokens(string input);
		IEnumerable<TokenInfo> GetTokens(string input);
	}
}
