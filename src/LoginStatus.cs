/*
 * Login states passed to subscribers in LoginResult, matched by numeric value.
 */
namespace MelbeMex.Transport.PC.Shell.API
{
	public enum LoginStatus
	{
		LoggedIn,
		LoggedOut,
		ForcedLoggedOut
	}
}
