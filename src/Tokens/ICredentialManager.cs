/*
 * Saves, reads and deletes a username and password pair keyed by a target name.
 */
namespace BraneNia.Tokens;

public interface ICredentialManager
{
	void DeleteCredentials(string target);

	(string Username, string Password) ReadCredentials(string target);

	void SaveCredentials(string target, string username, string password);
}
