/*
 * Logs the current Windows user in to the signon service with a Kerberos ticket instead of a
 * password. Initialize reads the settings XML for login options, transport protocol, the service
 * principal name kept in m_Domain, the default extension and an RSA key. AuthenticateUser calls
 * RequestToken to build a ticket string from the process's default credentials and POSTs it as the
 * body; its password argument is never used. The reply supplies the user id and the token kept in
 * m_Token, which LogoutUser clears.
 */
using Belnolia;
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Xml;

namespace Belnolia.Client
{
	/// <summary>
	/// This class implements an authentication model based on Kerberos.
	/// </summary>
	public class IntegratedAuthentication : BaseLoginProvider
	{
		private static MD5 m_MD5 = MD5.Create();

		/// <summary>
		/// Static and replaced on every Initialize whose settings carry a key.
		/// </summary>
		private static System.Security.Cryptography.RSACryptoServiceProvider m_CryptoProvider = null;
		/// <summary>
		/// Null until the settings contain a domain element; used as the service principal name.
		/// </summary>
		private string m_Domain;
		private System.Xml.XmlDocument m_Settings = null;

		public IntegratedAuthentication(Uri signonServiceUri)
			: base(signonServiceUri)
		{
			Capabilities = LoginProviderCapabilities.AllowToken |
				LoginProviderCapabilities.AllowSignonService;
		}

		/// <summary>
		/// The user and password arguments are never read; the ticket comes from
		/// CredentialCache.DefaultNetworkCredentials.
		/// </summary>
		public override string RequestToken(string user, string password, string extension)
		{
			try
			{
				// Format "N" gives 32 hex digits without hyphens; it serves as both ticket id and
				// string prefix.
				var token = Guid.NewGuid().ToString("N");
				// KerberosRequestorSecurityToken.GetRequest will generate a request only when the application targets the .NET framework 4.8+.
				var request = Convert.ToBase64String(new KerberosRequestorSecurityToken(
					servicePrincipalName: m_Domain,
					tokenImpersonationLevel: System.Security.Principal.TokenImpersonationLevel.Identification,
					networkCredential: CredentialCache.DefaultNetworkCredentials,
					id: token
				).GetRequest());

				// Result is token.base64ticket with .extension appended only when an extension is
				// given.
				return $"{token}.{request}" + (string.IsNullOrEmpty(extension) ? "" : $".{extension}");
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
				// On failure a message beginning with five asterisks is returned instead of
				// throwing, and AuthenticateUser sends it unchanged.
				return $"***** {m_Domain} - {ex.Message}" + (ex.InnerException != null ? $" - {ex.InnerException.Message}" : "");
			}
		}

		public override bool Initialize()
		{
			if (!base.Initialize())
				return false;

			try
			{
				HttpWebRequest request = WebRequest.Create(new Uri(SignonServiceUri, "?action=settings")) as HttpWebRequest;
				request.Method = "GET";
				using (System.Net.HttpWebResponse response = request.GetResponse() as HttpWebResponse)
				{
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					using (Stream answer = response.GetResponseStream())
					{
						doc.Load(answer);
					}

					m_Settings = doc;
					var settingsNode = m_Settings.SelectSingleNode("settings");
					XmlNode node = null;

					// Case-insensitive; a missing options attribute gives None.
					LoginOptions = (Belnolia.LoginOptions)Enum.Parse(typeof(LoginOptions), settingsNode.GetAttributeValue("options") ?? LoginOptions.None.ToString(), true);
					if ((node = settingsNode.SelectSingleNode("securetransport")) != null)
					{
						// A securetransport element demands https; otherwise the exception escapes
						// Initialize.
						if (!string.Equals(request.RequestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
							throw new UnauthorizedAccessException();
						SecurityProtocolType securityProtocol = SecurityProtocolType.SystemDefault;
						if (!Enum.TryParse(node.InnerText, true, out securityProtocol))
							securityProtocol = SecurityProtocolType.SystemDefault;
						ServicePointManager.SecurityProtocol = securityProtocol;
					}
					if ((node = settingsNode.SelectSingleNode("domain")) != null)
					{
						m_Domain = node.InnerText;
					}
					// A forced extension already set is kept.
					if ((node = settingsNode.SelectSingleNode("defaultextension")) != null && string.IsNullOrEmpty(m_ForceExtension))
					{
						m_ForceExtension = node.InnerText;
					}
					XmlNode crypto = settingsNode.SelectSingleNode("Crypto/RSAKeyValue");
					if (crypto != null)
					{
						m_CryptoProvider = new RSACryptoServiceProvider(new CspParameters()
						{
							Flags = CspProviderFlags.NoPrompt | CspProviderFlags.CreateEphemeralKey
						});
						m_CryptoProvider.FromXmlString(crypto.OuterXml);
					}
					try
					{
						// Errors from Abort are ignored so a completed load still returns true.
						request.Abort();
					}
					catch { }
					return true;
				}
			}
			catch (System.UnauthorizedAccessException uex)
			{
				throw uex;
			}
			catch { }
			return false;
		}

		public override XmlDocument AuthenticateUser(string password)
		{
			var uri = new Uri(SignonServiceUri, "?action=authenticate");
			// First we request the username of the authenticated user.
			try
			{
				var requestToken = this.RequestToken(null,null,this.m_Extension);
				
				var data = Encoding.UTF8.GetBytes(requestToken);

				HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
				request.Method = "POST";
				// The ticket string is the whole body, sent as application/x-ticket rather than
				// form data.
				request.ContentType = "application/x-ticket";
				request.ContentLength = data.Length;
				using (System.IO.Stream stream = request.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
				}
				using (System.Net.HttpWebResponse response = request.GetResponse() as HttpWebResponse)
				{
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					using (Stream answer = response.GetResponseStream())
					{
						doc.Load(answer);
					}
					var getIdResponse = doc.SelectSingleNode("AgentLogin/agent");

					if (getIdResponse.Attributes["id"] != null)
						AuthenticatedUserId = getIdResponse.Attributes["id"].Value;

					if (getIdResponse.Attributes["token"] == null)
						return null;
					m_Token = getIdResponse.Attributes["token"].Value;

					if (getIdResponse.Attributes["extension"] == null)
					{
						var attr = getIdResponse.Attributes.Append(doc.CreateAttribute("extension"));
						// A missing extension is filled from m_Extension.
						attr.Value = m_Extension;
					}
					return doc;

				}
			}
			catch { }
			return null;
		}

		public override void LogoutUser()
		{
			base.LogoutUser();

			m_Token = null;
		}

	}
}
