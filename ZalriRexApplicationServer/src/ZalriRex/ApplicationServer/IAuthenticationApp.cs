namespace ZalriRex.ApplicationServer
{
	/// <summary>An application that checks an agent's password (the sign-on applications).</summary>
	public interface IAuthenticationApp
	{
		bool AuthenticateUser(object agent, string password, bool trustedAuthentication);
	}
}
