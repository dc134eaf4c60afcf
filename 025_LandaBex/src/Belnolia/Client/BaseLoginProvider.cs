using System;
using System.Net;
using System.Xml;

namespace Belnolia.Client
{
	/// <summary>What a login provider lets the desktop do.</summary>
	[Flags]
	public enum LoginProviderCapabilities
	{
		None = 0,
		AllowCaching = 1,
		AllowChangePassword = 2,
		AllowToken = 4,
		AllowUserInput = 8,
		AllowSignonService = 16,
	}

	/// <summary>
	/// A way for the desktop to log its agent in through the sign-on service at SignonServiceUri. The base
	/// keeps the account, extension and bearer token; the providers override what they support.
	/// </summary>
	public abstract class BaseLoginProvider : ILoginProvider
	{
		protected string m_ForceExtension;
		protected string m_Extension;
		protected string m_Token;

		protected BaseLoginProvider(Uri signonServiceUri)
		{
			SignonServiceUri = signonServiceUri;
		}

		public Uri SignonServiceUri { get; private set; }
		public LoginProviderCapabilities Capabilities { get; protected set; }
		public LoginOptions LoginOptions { get; protected set; }
		public string UserAccount { get; set; }
		public string AuthenticatedUserId { get; protected set; }

		/// <summary>The extension that the sign-on imposes, else the one chosen.</summary>
		public string Extension
		{
			get { return string.IsNullOrEmpty(m_ForceExtension) ? m_Extension : m_ForceExtension; }
			set { m_Extension = value; }
		}

		/// <summary>False without a sign-on service to talk to.</summary>
		public virtual bool Initialize()
		{
			return SignonServiceUri != null;
		}

		/// <summary>The login document of the account, or null when the login failed.</summary>
		public virtual XmlDocument AuthenticateUser(string password)
		{
			return null;
		}

		public virtual bool ChangePassword(string oldPassword, string newPassword)
		{
			return false;
		}

		public virtual void LogoutUser()
		{
			AuthenticatedUserId = null;
		}

		public virtual bool VerifyPasswordComplexity(string password, string id = null)
		{
			return true;
		}

		public virtual string EncryptPassword(string password, string id, bool forceEncrypt = false)
		{
			return password;
		}

		public virtual string EncryptPassword(string password, byte[] salt = null, bool forceEncrypt = false)
		{
			return password;
		}

		/// <summary>A ticket that the sign-on accepts instead of a password, or null.</summary>
		public virtual string RequestToken(string user, string password, string extension)
		{
			return null;
		}

		/// <summary>Adds the bearer token of the login to a request to the back end.</summary>
		public virtual void AddAuthorizationHeader(HttpWebRequest request)
		{
			if (!string.IsNullOrEmpty(m_Token))
				request.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_Token;
		}
	}
}
