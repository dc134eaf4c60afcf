using System;
using System.Security.Principal;

namespace ZalriRex.ApplicationServer
{
	/// <summary>The domain's way of identifying the caller of a request (HttpDomainSettings.AuthenticationProvider).</summary>
	public partial interface IAuthenticationProvider
	{
		/// <summary>The caller's credentials read from the request, or null when it carries none that hold.</summary>
		IUserCredentials Authenticate(IHttpRequest request);
		/// <summary>Prepares the response that asks for authentication and returns its status code.</summary>
		int RequestAuthentication(IHttpRequest request);
		string SignAuthentication(IUserCredentials user);
		string ReadIdentity(string token);
	}

	public partial interface IUserCredentials
	{
		ZalriRex.AuthenticationMode Mode { get; }
		IAuthenticationProvider Issuer { get; }
		string UserId { get; }
		string UserAccount { get; }
		string SessionId { get; }
		DateTime IssuedAt { get; }
		DateTime ExpiresAt { get; }
		IIdentity SystemIdentity { get; }
	}
}
