/*
 * Logs a user in to a signon service with a password, shaped by the settings that service
 * publishes. Initialize fetches the settings XML and from it sets the login options, the transport
 * protocol, the password flags, a complexity pattern, the default extension and a shared RSA
 * public key. EncryptPassword uses those flags to salt-hash the password, RSA-encrypt it, do both
 * or do neither. AuthenticateUser makes two POSTs to the same authenticate endpoint: the first
 * sends only the account and returns the salt kept in m_PasswordSalt, and the second sends the
 * prepared password and returns the agent document. ChangePassword reuses that salt and needs
 * AuthenticatedUserId from an earlier login, and LogoutUser clears the salt and token.
 */
using Belnolia;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Belnolia.Client
{
	/// <summary>
	/// This class implements the model of authentication natively supported by the signon service.
	/// This provider has several modes of operation whose behavior is driven by the settings returned
	/// by the signon service.
	/// </summary>
	public class DefaultAuthentication : BaseLoginProvider
	{
		/// <summary>
		/// Shared by all instances, so EncryptPassword locks on it before hashing.
		/// </summary>
		private static MD5 m_MD5 = MD5.Create();
		/// <summary>
		/// Stays null until the settings carry a complexitycheck pattern; while it is null every
		/// password passes.
		/// </summary>
		private Regex m_ComplexityEx = null;
		/// <summary>
		/// Set only when the settings contain a sendpassword element; EncryptPassword then skips
		/// salt hashing.
		/// </summary>
		private bool m_SendPassword = false;
		/// <summary>
		/// Set by a storepassword element; ChangePassword then sends the new password without the
		/// salt hashing.
		/// </summary>
		private bool m_StorePassword = false;
		/// <summary>
		/// Read from the encrypttransport attribute of Crypto; TryParse leaves it false when that
		/// attribute is missing or not a boolean.
		/// </summary>
		private bool m_EncryptTransport = false;
		/// <summary>
		/// Filled by the first authenticate POST and cleared on logout; while it is null
		/// EncryptPassword skips hashing.
		/// </summary>
		private byte[] m_PasswordSalt = null;

		/// <summary>
		/// Static, so the first key loaded by any instance is kept by all later instances.
		/// </summary>
		private static System.Security.Cryptography.RSACryptoServiceProvider m_CryptoProvider = null;
		private System.Xml.XmlDocument m_Settings = null;

		public DefaultAuthentication(Uri signonServiceUri)
			: base(signonServiceUri)
		{
			Capabilities = LoginProviderCapabilities.AllowCaching | 
				LoginProviderCapabilities.AllowChangePassword | 
				LoginProviderCapabilities.AllowToken | 
				LoginProviderCapabilities.AllowUserInput;
		}

		public override bool VerifyPasswordComplexity(string password, string id = null)
		{
			if (m_ComplexityEx == null)
				return true;

			// IsMatch succeeds on a match anywhere in the password, so a pattern must use ^ and $
			// to constrain the whole string.
			return m_ComplexityEx.IsMatch(password);
		}

		public override string EncryptPassword(string password, string id, bool forceEncrypt = false)
		{
			byte[] salt;
			lock (m_MD5)
			{
				// The salt is the 16-byte MD5 of the lowercased id, so "Alice" and "alice" produce
				// the same salt.
				salt = m_MD5.ComputeHash(Encoding.UTF8.GetBytes(id.ToLowerInvariant()));
			}
			// RSA encryption is forced by whether id begins with "default", not by the
			// forceEncrypt argument.
			return EncryptPassword(password, salt, id.StartsWith("default"));
		}

		public override string EncryptPassword(string password, byte[] salt = null, bool forceEncrypt = false)
		{
			string encryptedPassword = password;
			if (!m_SendPassword && salt != null)
			{
				// Rfc2898DeriveBytes with this constructor runs 1000 PBKDF2 iterations; 256
				// derived bytes become a 344-character Base64 string.
				encryptedPassword = Convert.ToBase64String(new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt).GetBytes(256));
			}
			if (m_EncryptTransport || forceEncrypt)
			{
				// PKCS#1 v1.5 padding (fOAEP false); m_CryptoProvider must already hold a key,
				// which Initialize or AuthenticateUser loads.
				encryptedPassword = Convert.ToBase64String(m_CryptoProvider.Encrypt(Encoding.UTF8.GetBytes(encryptedPassword), false));
			}
			return encryptedPassword;
		}

		/// <summary>
		/// Returns false on any failure except a secure-transport mismatch, which is rethrown as
		/// UnauthorizedAccessException.
		/// </summary>
		public override bool Initialize()
		{
			if (!base.Initialize())
				return false;

			try
			{
				// The relative "?action=settings" keeps the path of SignonServiceUri and replaces
				// only its query.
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
					// If the root is not settings, settingsNode is null and the next line throws,
					// which the catch turns into false.
					var settingsNode = m_Settings.SelectSingleNode("settings");
					XmlNode node = null;

					// Case-insensitive; a missing attribute gives None, and comma-separated names
					// such as "a, b" combine into one flags value.
					LoginOptions = (Belnolia.LoginOptions)Enum.Parse(typeof(LoginOptions), settingsNode.GetAttributeValue("options") ?? LoginOptions.None.ToString(), true);
					if ((node = settingsNode.SelectSingleNode("securetransport")) != null)
					{
						// A securetransport element demands https; over plain http this throws out
						// of Initialize instead of returning false.
						if (!string.Equals(request.RequestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
							throw new UnauthorizedAccessException();
						SecurityProtocolType securityProtocol = SecurityProtocolType.SystemDefault;
						if (!Enum.TryParse(node.InnerText, true, out securityProtocol))
							securityProtocol = SecurityProtocolType.SystemDefault;
						// The protocol is set process-wide; text that does not parse, such as an
						// empty element, falls back to SystemDefault.
						ServicePointManager.SecurityProtocol = securityProtocol;
					}
					if ((node = settingsNode.SelectSingleNode("sendpassword")) != null)
					{
						m_SendPassword = true;
					}
					if ((node = settingsNode.SelectSingleNode("storepassword")) != null)
					{
						m_StorePassword = true;
					}
					// An extension already forced on the provider is kept; the settings only fill
					// an empty one.
					if ((node = settingsNode.SelectSingleNode("defaultextension")) != null && string.IsNullOrEmpty(m_ForceExtension))
					{
						m_ForceExtension = node.InnerText;
					}
					if ((node = settingsNode.SelectSingleNode("complexitycheck")) != null)
					{
						m_ComplexityEx = new Regex(node.InnerText);
					}

					// When a key was loaded earlier, only the encrypttransport flag is refreshed
					// and the new key is ignored.
					if (m_CryptoProvider != null && settingsNode.SelectSingleNode("Crypto/RSAKeyValue") != null)
						Boolean.TryParse(settingsNode.SelectSingleNode("Crypto").GetAttributeValue("encrypttransport"), out m_EncryptTransport);
					if (m_CryptoProvider == null)
					{
						XmlNode crypto = settingsNode.SelectSingleNode("Crypto");
						if (crypto != null)
						{
							XmlNode xmlKeyPair = crypto.SelectSingleNode("RSAKeyValue");
							if (xmlKeyPair != null)
							{
								Boolean.TryParse(crypto.GetAttributeValue("encrypttransport"), out m_EncryptTransport);
								// Ephemeral, no-prompt container; FromXmlString then imports the
								// public key from the RSAKeyValue element.
								m_CryptoProvider = new RSACryptoServiceProvider(new CspParameters()
								{
									Flags = CspProviderFlags.NoPrompt | CspProviderFlags.CreateEphemeralKey
								});
								m_CryptoProvider.FromXmlString(xmlKeyPair.OuterXml);
							}
						}
					}

					try
					{
						// Errors from Abort are swallowed so they cannot turn a completed load
						// into false.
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

		/// <summary>
		/// Returns the agent document, or null when the second POST or its parsing fails.
		/// </summary>
		public override XmlDocument AuthenticateUser(string password)
		{
			var uri = new Uri(SignonServiceUri, "?action=authenticate");

			var account = this.UserAccount;
			if (((int)LoginOptions & (int)LoginOptions.BypassLogin) != 0)
			{
				var win = System.Security.Principal.WindowsIdentity.GetCurrent();
				account = @"\\" + win.Name;
			}

			// First we request the password salt of the user.
			try
			{
				var data = Encoding.UTF8.GetBytes($"account={HttpUtility.UrlEncode(account)}");

				HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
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

					var xmlSalt = doc.SelectSingleNode("Crypto/Salt");

					// This is probably useless since the crypto element is returned by the settings service.
					if (m_CryptoProvider == null)
					{
						XmlNode crypto = doc.SelectSingleNode("Crypto");
						if (crypto != null)
						{
							XmlNode xmlKeyPair = crypto.SelectSingleNode("RSAKeyValue");
							if (xmlKeyPair != null)
							{
								Boolean.TryParse(crypto.GetAttributeValue("encrypttransport"), out m_EncryptTransport);
								m_CryptoProvider = new RSACryptoServiceProvider(new CspParameters()
									{
										Flags = CspProviderFlags.NoPrompt | CspProviderFlags.CreateEphemeralKey
									});
								m_CryptoProvider.FromXmlString(xmlKeyPair.OuterXml);
							}
						}
					}

					// Request the password salt.
					if (xmlSalt != null)
					{
						// When the first POST fails or returns no salt, m_PasswordSalt keeps its
						// previous value, possibly null.
						m_PasswordSalt = Convert.FromBase64String(xmlSalt.InnerText);
					}
				}
			}
			catch { }

			// We need the salt to encrypt the password correctly.
			var encryptedPassword = EncryptPassword(password, m_PasswordSalt, false);

			// Then we actually request it.
			try
			{
				var data = Encoding.UTF8.GetBytes($"account={HttpUtility.UrlEncode(account)}&password={HttpUtility.UrlEncode(encryptedPassword)}");

				HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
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
					// A reply without AgentLogin/agent makes agentLogin null; the next line then
					// throws and the method returns null.
					var agentLogin = doc.SelectSingleNode("AgentLogin/agent");
					if (agentLogin.Attributes["id"] != null)
						AuthenticatedUserId = agentLogin.Attributes["id"].Value;

					if (agentLogin.Attributes["token"] == null)
					{
						// Without a token, the prepared password is added to the returned
						// document; otherwise the token goes to m_Token.
						var tempAttr = agentLogin.Attributes.Append(doc.CreateAttribute("password"));
						tempAttr.Value = encryptedPassword;
					}
					else
						m_Token = agentLogin.Attributes["token"].Value;

					if (agentLogin.Attributes["validity"] == null)
					{
						var attr = agentLogin.Attributes.Append(doc.CreateAttribute("validity"));
						// A missing validity becomes DateTime.MaxValue in round-trip format, so it
						// never expires.
						attr.Value = System.DateTime.MaxValue.ToString("O");
					}
					if (agentLogin.Attributes["extension"] == null)
					{
						var tempAttr = agentLogin.Attributes.Append(doc.CreateAttribute("extension"));
						// A missing extension is filled from the provider's Extension property.
						tempAttr.Value = Extension;
					}

					// Third place a key can be loaded, used only when neither settings nor salt
					// reply supplied one.
					if (m_CryptoProvider == null)
					{
						XmlNode crypto = agentLogin.SelectSingleNode("Crypto");
						if (crypto != null)
						{
							XmlNode xmlKeyPair = crypto.SelectSingleNode("RSAKeyValue");
							if (xmlKeyPair != null)
							{
								Boolean.TryParse(crypto.GetAttributeValue("encrypttransport"), out m_EncryptTransport);
								m_CryptoProvider = new RSACryptoServiceProvider(new CspParameters()
									{
										Flags = CspProviderFlags.NoPrompt | CspProviderFlags.CreateEphemeralKey
									});
								m_CryptoProvider.FromXmlString(xmlKeyPair.OuterXml);
							}
						}
					}

					return doc;
				}
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Unlike AuthenticateUser, network and HTTP errors here propagate to the caller.
		/// </summary>
		public override bool ChangePassword(string oldPassword, string newPassword)
		{
			var account = this.UserAccount;

			// Needs a prior successful AuthenticateUser so that AuthenticatedUserId is set.
			if (string.IsNullOrEmpty(AuthenticatedUserId))
				throw new Exception("Unexpected provider state");

			var oldEncryptedPassword = EncryptPassword(oldPassword, m_PasswordSalt, false);
			// With storepassword the salt is dropped, so the new password is sent plain or only
			// RSA-encrypted.
			var encryptedPassword = EncryptPassword(newPassword, (m_StorePassword) ? null : m_PasswordSalt, false);

			var uri = new Uri(SignonServiceUri, "?action=changePassword");

			var data = Encoding.UTF8.GetBytes($"account={HttpUtility.UrlEncode(account)}&oldPassword={HttpUtility.UrlEncode(oldEncryptedPassword)}&newPassword={HttpUtility.UrlEncode(encryptedPassword)}");

			HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
			AddAuthorizationHeader(request);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = data.Length;
			using (System.IO.Stream stream = request.GetRequestStream())
			{
				stream.Write(data, 0, data.Length);
			}
			using (System.Net.HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			{
				// Only 200 and 204 count; HttpWebRequest throws WebException for 4xx and 5xx
				// before this check.
				if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
					return true;
			}
			return false;
		}

		public override void LogoutUser()
		{
			base.LogoutUser();
			m_PasswordSalt = null;
			// The RSA key stays loaded because it is static.
			m_Token = null;
		}
	}
}
