/*
 * Serves an HTTP authentication endpoint. ProcessRequest parses the URL query into a map with
 * lower-cased keys and dispatches on its "action" value to authentication, password change, or a
 * client settings document. Authentication tries three routes in order: a legacy "username" route,
 * a posted Kerberos ticket, and account/password pairs. Passwords are compared after optional
 * transport and storage decryption, and a match gets a login XML carrying a signed token; a
 * request without a password gets a salt instead. Load must run before Start, and the handlers
 * need the encryption service, salt, admin settings and AdminAccess that those two calls set.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Xml;

using BaseApplicationSettings = ZalriRex.ApplicationServer.Configuration.BaseApplicationSettings;
using BaseSettings = ZalriRex.ApplicationServer.Configuration.BaseSettings;
using DomainSettings = ZalriRex.ApplicationServer.Configuration.DomainSettings;
using HttpApplicationSettings = ZalriRex.ApplicationServer.Configuration.HttpApplicationSettings;
using HttpDomainSettings = ZalriRex.ApplicationServer.Configuration.HttpDomainSettings;
using SettingsChangedDelegate = ZalriRex.ApplicationServer.Configuration.SettingsChangedDelegate;

namespace Belnolia.Applications
{
	using System.Web;

	using ZalriRex.Admin;
	using ZalriRex.ApplicationServer;

	using Belnolia.Cryptography;

	/// <summary>
	/// Base class for the authentication apps. Its request handlers read state filled in by Load
	/// and Start, so they assume both calls have completed; subclasses supply the password check
	/// used by the legacy route.
	/// </summary>
	public abstract class AuthenticationApp : BaseApplication, IAuthenticationApp
	{
		/// <summary>
		/// ProcessRequest splits the raw query into pairs on this separator, then splits each pair
		/// once on ValueSeparator.
		/// </summary>
		protected static char[] QuerySeparator = { '&' };
		protected static char[] ValueSeparator = { '=' };
		protected static char[] LineSeparator = { '\r', '\n' };

		internal EncryptionService EncryptionService { get; private set; }
		internal LoginOptions LoginOptions { get; private set; }
		internal HttpDomainSettings DomainSettings { get; private set; }
		internal HttpApplicationSettings AdminSettings { get; private set; }
		/// <summary>
		/// Salt sent to clients asking for trusted ("\\"-prefixed) login. Load sets it from a hash
		/// of the current time, so it differs between loads that don't share the same time string.
		/// </summary>
		internal string TrustedIdentificationSalt;
		internal AdminAccess AdminAccess { get; private set; }

		public AuthenticationApp(IDomain domain, HttpDomainSettings domainSettings)
		{
			this.DomainSettings = domainSettings;
		}

		/// <summary>
		/// Rereads service.LoginOptions. An empty or missing value resets it to None, a parsable
		/// value replaces it, and an unparsable one leaves the previous options untouched. When the
		/// settings list a "signon" service id, in any case, a BearerAuthenticationProvider is
		/// installed unless one is already present, so repeated notifications keep the existing
		/// instance.
		/// </summary>
		protected virtual void SettingsChanged(BaseSettings settings)
		{
			var options = LoginOptions.None;

			if (string.IsNullOrEmpty(this.Settings["service.LoginOptions"]))
				this.LoginOptions = LoginOptions.None;
			else if (Enum.TryParse(this.Settings["service.LoginOptions"], out options))
				this.LoginOptions = options;

			// The null-conditional makes settings with no ServiceIds skip the bearer setup.
			if (settings is HttpApplicationSettings services && services.ServiceIds?.FirstOrDefault(id => "signon".Equals(id, StringComparison.OrdinalIgnoreCase)) != null)
			{
				if (!(this.DomainSettings.AuthenticationProvider is BearerAuthenticationProvider))
					this.DomainSettings.AuthenticationProvider = new BearerAuthenticationProvider(this);
			}
		}

		/// <summary>
		/// Returns false without wiring anything when the base load fails.
		/// </summary>
		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			if (!base.Load(appID, appDefinition))
			{
				return false;
			}

			// One handler covers added, changed and removed settings. It is also called once
			// directly so LoginOptions reflect the definition as loaded.
			if (appDefinition is BaseSettings)
			{
				((BaseSettings)appDefinition).SettingsAdded += SettingsChanged;
				((BaseSettings)appDefinition).SettingsChanged += SettingsChanged;
				((BaseSettings)appDefinition).SettingsRemoved += SettingsChanged;

				SettingsChanged((BaseSettings)appDefinition);
			}

			// The "as" cast leaves the property null if the domain entry is missing or of another
			// type.
			this.EncryptionService = this.Domain["EncryptionService"] as EncryptionService;

			this.TrustedIdentificationSalt = EncryptionService.SimpleHash(DateTime.Now.ToString());

			return true;
		}

		public override bool Start()
		{
			// The admin application behind these settings is cast to CrAdminHttpApplication by the
			// handlers to build login documents and save passkeys.
			this.AdminSettings = this.DomainSettings.GetApplicationSettingsByServiceId("admin");

			var parentDomain = AppDomain.CurrentDomain;

			// Locking the current AppDomain object serializes this lookup with any other code that
			// locks the same object.
			lock (parentDomain)
			{
				this.AdminAccess = this.Domain["AdminAccess"] as AdminAccess;
			}

			return base.Start();
		}

		public override bool IsAuthorized(IHttpRequest request, IUserCredentials user)
		{
			return base.IsAuthorized(request, user);
		}

		/// <summary>
		/// Example: "?action=authenticate&amp;Username=bob". Substring(1) drops the '?', and
		/// splitting on '&amp;' gives "action=authenticate" and "Username=bob". Keys are
		/// lower-cased, so the map gets action→authenticate and username→bob, with values
		/// unescaped. Keys thus match in any case, but the action value is compared exactly, so
		/// "Authenticate" gets 404.
		/// </summary>
		public override void ProcessRequest(IHttpRequest request)
		{
			string[] rawQuery;

			////split query in an array of key_value pairs
			if (!string.IsNullOrEmpty(request.Url.Query))
				rawQuery = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
			else
				rawQuery = new string[0];

			var commands = new SortedDictionary<string, string>();

			//split key_value pairs in an array of key and value
			foreach (string aPair in rawQuery)
			{
				// The split limit of 2 keeps any further '=' inside the value: "x=a=b" yields the
				// value "a=b".
				string[] pair = aPair.Split(ValueSeparator, 2);
				commands.Add(pair[0].ToLowerInvariant(), Uri.UnescapeDataString(pair[1]));
			}

			// Waits up to 5000 ms for a POST body. The result is ignored here; the handlers check
			// completion again before reading RawData.
			if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
				request.WaitForCompletion(5000);

			if (commands.ContainsKey("action"))
			{
				var action = commands["action"];

				if (action == "authenticate")
				{
					// The "r" format is RFC 1123. Setting expires to the same moment as date, with
					// no-cache, keeps the answer from being reused.
					var now = DateTime.Now.ToString("r");

					request.Response.Headers.Add("date", now);
					request.Response.Headers.Add("cache-control", "no-cache");
					request.Response.Headers.Add("expires", now);

					this.ProcessAuthenticateRequest(request, commands, rawQuery);
				}
				else if (action == "changePassword")
				{
					this.ProcessChangePasswordRequest(request, commands, rawQuery);
				}
				else if (action == "settings")
				{
					// Builds a settings element carrying the login options as an attribute, one
					// child per "client." setting, and a Crypto element. The Crypto element holds
					// the transport-encryption flag and the ephemeral key that clients use to
					// encrypt passwords.
					var doc = new XmlDocument();
					var settingsNode = doc.AppendChild(doc.CreateElement("settings"));

					var now = DateTime.Now.ToString("r");

					request.Response.Headers.Add("date", now);
					request.Response.Headers.Add("cache-control", "no-cache");
					request.Response.Headers.Add("expires", now);

					settingsNode.Attributes.Append(doc.CreateAttribute("options")).Value = this.LoginOptions.ToString();

					foreach (var key in this.Settings.AllKeys)
					{
						// Substring(7) removes the seven-character "client." prefix, so
						// "client.theme" becomes a "theme" element.
						if (key.StartsWith("client.", StringComparison.OrdinalIgnoreCase))
							settingsNode.AppendChild(doc.CreateElement(key.Substring(7))).AppendChild(doc.CreateTextNode(this.Settings[key]));
					}

					settingsNode = settingsNode.AppendChild(doc.CreateElement("Crypto"));
					{
						var attrib = doc.CreateAttribute("encrypttransport");
						attrib.Value = this.Settings.GetBoolean("security.encrypttransport", true).ToString();
						settingsNode.Attributes.Append(attrib);

						var fragment = doc.CreateDocumentFragment();
						// InnerXml parses the key as markup, so it must be well-formed XML for the
						// response to be built.
						fragment.InnerXml = EncryptionService.EphemeralXmlKey;
						settingsNode.AppendChild(fragment);
					}

					request.Response.Headers.Add("Content-Type", "text/xml");
					doc.Save(request.Response.GetResponseStream());
				}
				else
				{
					// An unknown action gets 404, while a query without an action at all gets 400
					// below.
					request.Reject((int)HttpStatusCode.NotFound);
					return;
				}
			}
			else
			{
				request.Reject((int)HttpStatusCode.BadRequest);
				return;
			}
		}

		/// <summary>
		/// Needs a caller already authenticated by the domain's provider. It reads
		/// account/username, oldpassword and newpassword from a URL-encoded POST body, not from the
		/// query. Only the authenticated user's own agent can be changed. Every failure ends in
		/// 403, and success ends in 200.
		/// </summary>
		public virtual void ProcessChangePasswordRequest(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var credentials = this.DomainSettings.AuthenticationProvider.Authenticate(request) as UserCredentials;

			if (credentials != null)
			{
				if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase) && request.WaitForCompletion(5000) && request.RawData != null)
				{
					string userAccount = null;
					string oldPassword = null;
					string newPassword = null;

					// Elements without '=' are skipped, and a repeated key overwrites the earlier
					// value.
					foreach (var element in Encoding.UTF8.GetString(request.RawData).Split('&'))
					{
						var pair = element.Split(new[] { '=' }, 2);

						if (pair.Length == 2)
						{
							var key = System.Web.HttpUtility.UrlDecode(pair[0]);

							if (key.Equals("account", StringComparison.OrdinalIgnoreCase) || key.Equals("username", StringComparison.OrdinalIgnoreCase))
								userAccount = System.Web.HttpUtility.UrlDecode(pair[1]);
							else if (key.Equals("oldpassword", StringComparison.OrdinalIgnoreCase))
								oldPassword = System.Web.HttpUtility.UrlDecode(pair[1]);
							else if (key.Equals("newpassword", StringComparison.OrdinalIgnoreCase))
								newPassword = System.Web.HttpUtility.UrlDecode(pair[1]);
						}
					}

					if (userAccount != null && oldPassword != null && newPassword != null)
					{
						var agent = this.AdminAccess.GetAgentByAccount(userAccount);

						// The agent found by account must have the authenticated user's id.
						if (agent != null && agent.Id == credentials.UserId)
						{
							var currentPasskey = agent.PassKey;
							var saveNewPassKey = agent.PassKey;

							// With encrypttransport on (the default), both passwords arrive
							// encrypted with the ephemeral key and are decrypted before
							// comparison.
							if (this.Settings.GetBoolean("security.encrypttransport", true))
							{
								oldPassword = this.EncryptionService.EphemeralDecrypt(oldPassword);
								newPassword = this.EncryptionService.EphemeralDecrypt(newPassword);
							}

							// With encryptstorage on (the default), the stored passkey is
							// decrypted for comparison and the new one is encrypted for saving;
							// otherwise both stay plain.
							if (this.Settings.GetBoolean("security.encryptstorage", true))
							{
								currentPasskey = this.EncryptionService.PersistentDecrypt(agent.PassKey);
								saveNewPassKey = this.EncryptionService.PersistentEncrypt(newPassword);
							}
							else
								saveNewPassKey = newPassword;

							// The new passkey expires after security.validity days, 36500 by
							// default.
							if (currentPasskey == oldPassword)
							{
								((CrAdminHttpApplication)this.AdminSettings.Application).SaveUserPasskey(request.Url.Host, this.AdminAccess, agent, saveNewPassKey, DateTime.Now.AddDays(this.Settings.GetInt32("security.validity", 36500)));

								// Reject with 200 ends the request with a success status and no
								// body.
								request.Reject((int)HttpStatusCode.OK);
								return;
							}
						}
					}
				}
			}

			request.Reject((int)HttpStatusCode.Forbidden);
			return;
		}

		/// <summary>
		/// The legacy route runs only when the query has "username" and
		/// compatibility.allowoldclient is true; everything else takes the account/ticket route. A
		/// legacy request whose agent isn't found, or that has neither "password" nor "pass", falls
		/// through to the 400 at the end.
		/// </summary>
		public virtual void ProcessAuthenticateRequest(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			if (commands.ContainsKey("username") && this.Settings.GetBoolean("compatibility.allowoldclient", false))
			{
				Agent agent = null;
				bool trustedAuthentication = false;

				// A "\\" prefix marks trusted login. "\\DOM\bob" gives FullName "DOM\bob", which
				// is matched first whole against ExternalEmployeeId, then as "bob".
				if (commands["username"].StartsWith(@"\\"))
				{
					trustedAuthentication = true;
					var FullName = commands["username"].Substring(2);
					var Parts = FullName.Split(new[] { '\\' }, 2);
					agent = this.AdminAccess.Agents.FirstOrDefault(a => a.ExternalEmployeeId == FullName);

					if (agent == null && Parts.Length == 2)
						agent = this.AdminAccess.Agents.FirstOrDefault(a => a.ExternalEmployeeId == Parts[1]);
				}

				// The fallback looks up the account by the full username, prefix included.
				if (agent == null)
					agent = this.AdminAccess.GetAgentByAccount(commands["username"]);

				if (agent != null)
				{
					if (commands.ContainsKey("password"))
					{
						// The password check is left to the subclass's AuthenticateUser.
						if (this.AuthenticateUser(agent, commands["password"], trustedAuthentication))
						{
							var doc = ((CrAdminHttpApplication)this.AdminSettings.Application).BuildUserLoginDocument(request.Url.Host, this.AdminAccess, agent);

							if (doc != null)
							{
								var agentNode = doc.SelectSingleNode("AgentLogin/agent");

								if (agentNode != null)
								{
									var tokenAttrib = doc.CreateAttribute("token");
									// The signed token binds the agent's id and account to the
									// request's session.
									tokenAttrib.Value = DomainSettings.AuthenticationProvider.SignAuthentication(new UserCredentials { UserId = agent.Id, UserAccount = agent.Account, SessionId = request.SessionID });
									agentNode.Attributes.Append(tokenAttrib);
								}

								request.Response.Headers.Add("Content-Type", "text/xml");

								doc.Save(request.Response.GetResponseStream());
								return;
							}
							else
							{
								request.Reject((int)HttpStatusCode.ServiceUnavailable);
								return;
							}
						}
						else
						{
							request.Reject((int)HttpStatusCode.Forbidden);
							return;
						}
					}
					else if (commands.ContainsKey("pass"))
					{
						// The "pass" variant encrypts the given password through AdminAccess,
						// checks it, and on success answers with the agent id as plain text.
						if (this.AdminAccess.VerifyAgentPassword(agent, this.AdminAccess.EncryptPassword(commands["pass"])))
						{
							request.Response.SendText(agent.Id);
							return;
						}
						else
						{
							request.Reject((int)HttpStatusCode.Forbidden);
							return;
						}
					}
				}
			}
			else
			{
				string userAccount = null;
				string userPassword = null;

				// Takes the account from the query; a query password counts only together with a
				// query account. Otherwise a POST body is read.
				if (commands.ContainsKey("account"))
				{
					userAccount = commands["account"];

					if (commands.ContainsKey("password"))
						userPassword = commands["password"];
				}
				else if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
				{
					if (request.WaitForCompletion(5000) && request.RawData != null)
					{
						string rawRequest = Encoding.UTF8.GetString(request.RawData);

						// A ticket body starting with "***** " is only logged, with Substring(6)
						// removing the marker. It then reaches the null-account check and gets
						// 400. Any other ticket body is split on '.': parts[0] is logged and
						// parts[1] is decoded from Base64 as a Kerberos ticket.
						if ("application/x-ticket".Equals(request.Headers["Content-Type"]?.Value, StringComparison.OrdinalIgnoreCase))
						{
							if (rawRequest.StartsWith("***** "))
							{
								BaseApplication.Monitoring.Log(rawRequest.Substring(6), "Authentication");
							}
							else
							{
								var parts = rawRequest.Split(new[] { '.' });

								BaseApplication.Monitoring.Log("Received ticket authentication " + parts[0] + " - " + request.Headers["Content-Type"].Value, "Authentication");

								try
								{
									KerberosReceiverSecurityToken Token = new KerberosReceiverSecurityToken(Convert.FromBase64String(parts[1]));

									// An identity the ticket doesn't authenticate gets 403.
									if (Token.WindowsIdentity.IsAuthenticated == false)
									{
										BaseApplication.Monitoring.Log("Ticket for " + Token.WindowsIdentity.Name + " is not authenticated", "Authentication");
										request.Reject((int)HttpStatusCode.Forbidden);
										return;
									}

									BaseApplication.Monitoring.Log("Ticket for " + Token.WindowsIdentity.Name + " is authenticated by " + Token.WindowsIdentity.AuthenticationType, "Authentication");

									// The agent is matched by ExternalEmployeeId against the
									// Windows identity name. Without a match, the provider's
									// RequestAuthentication result becomes the rejection status.
									var agent = this.AdminAccess.Agents.FirstOrDefault(a => a.ExternalEmployeeId == Token.WindowsIdentity.Name);

									if (agent == null || parts.Length < 2)
									{
										var provider = this.DomainSettings.AuthenticationProvider;
										request.Reject(provider.RequestAuthentication(request));
										return;
									}
									else
									{
										var doc = ((CrAdminHttpApplication)this.AdminSettings.Application).BuildUserLoginDocument(request.Url.Host, this.AdminAccess, agent);

										if (doc != null)
										{
											var agentNode = doc.SelectSingleNode("AgentLogin/agent");

											if (agentNode != null)
											{
												var tokenAttrib = doc.CreateAttribute("token");
												var token = new UserCredentials { UserId = agent.Id, UserAccount = agent.Account, SessionId = request.SessionID };
												tokenAttrib.Value = DomainSettings.AuthenticationProvider.SignAuthentication(token);
												agentNode.Attributes.Append(tokenAttrib);

												var validAttrib = agentNode.Attributes.Append(doc.CreateAttribute("validity"));
												// The validity comes from the ticket's ValidTo in
												// round-trip "O" format.
												validAttrib.Value = Token.ValidTo.ToString("O");
											}

											request.Response.Headers.Add("Content-Type", "text/xml");
											doc.Save(request.Response.GetResponseStream());
											return;
										}
										else
										{
											request.Reject((int)HttpStatusCode.ServiceUnavailable);
											return;
										}
									}
								}
								catch (Exception ex)
								{
									// Any failure decoding or checking the ticket is logged. The
									// flow then reaches the null-account check below, giving 400.
									BaseApplication.Monitoring.Log(ex.Message, "Authentication");
								}
							}
						}
						else
						{
							// Form bodies are parsed as in ProcessChangePasswordRequest, taking
							// account or username and password.
							foreach (var element in rawRequest.Split(new[] { '&' }))
							{
								var pair = element.Split(new[] { '=' }, 2);

								if (pair.Length == 2)
								{
									var key = System.Web.HttpUtility.UrlDecode(pair[0]);

									if (key.Equals("account", StringComparison.OrdinalIgnoreCase) || key.Equals("username", StringComparison.OrdinalIgnoreCase))
										userAccount = System.Web.HttpUtility.UrlDecode(pair[1]);
									else if (key.Equals("password", StringComparison.OrdinalIgnoreCase))
										userPassword = System.Web.HttpUtility.UrlDecode(pair[1]);
								}
							}
						}
					}
					else
					{
						request.Reject((int)HttpStatusCode.BadRequest);
						return;
					}
				}

				if (userAccount == null)
				{
					request.Reject((int)HttpStatusCode.BadRequest);
					return;
				}

				var agent2 = this.AdminAccess.GetAgentByAccount(userAccount);

				bool trustedAuthentication = false;

				// Unlike the legacy route, trusted lookup here also needs IntegratedAuthentication
				// in LoginOptions.
				if (userAccount.StartsWith(@"\\") && (this.LoginOptions & LoginOptions.IntegratedAuthentication) != 0)
				{
					trustedAuthentication = true;
					var FullName = userAccount.Substring(2);
					var Parts = FullName.Split(new[] { '\\' }, 2);
					agent2 = this.AdminAccess.Agents.FirstOrDefault(a => a.ExternalEmployeeId == FullName);

					if (agent2 == null && Parts.Length == 2)
						agent2 = this.AdminAccess.Agents.FirstOrDefault(a => a.ExternalEmployeeId == Parts[1]);
				}

				if (agent2 == null)
					agent2 = this.AdminAccess.GetAgentByAccount(userAccount);

				// With a password the credentials are verified; without one the client gets a salt
				// to derive its password from.
				if (userPassword != null)
				{
					bool legacymode = false;

					if (agent2 != null)
					{
						var agentPassword = agent2.PassKey;

						if (this.Settings.GetBoolean("security.encrypttransport", true))
						{
							userPassword = this.EncryptionService.EphemeralDecrypt(userPassword);
						}

						// If decrypting the stored passkey throws, the stored value is compared as
						// it stands.
						if (this.Settings.GetBoolean("security.encryptstorage", true))
						{
							try
							{
								agentPassword = this.EncryptionService.PersistentDecrypt(agent2.PassKey);
							}
							catch
							{
								agentPassword = agent2.PassKey;
							}
						}

						// On a mismatch, with allowoldstorage on, the passkey is reread through
						// the LoginEncrypter. With client.sendpassword the plain text is compared;
						// otherwise a key is derived from it. That key is salted with
						// PersistentSignature for "default" agents and the lower-cased id for
						// others. Any exception leaves agentPassword as it was.
						if (agentPassword == null || agentPassword != userPassword)
						{
							if (this.Settings.GetBoolean("compatibility.allowoldstorage", false))
							{
								try
								{
									var clearTextPassword = this.AdminAccess.LoginEncrypter.DecryptPassword(agent2.PassKey);

									if (this.Settings.GetBoolean("client.sendpassword", false))
										agentPassword = clearTextPassword;
									else
										agentPassword = this.EncryptionService.DeriveKey(clearTextPassword, agent2.Id.StartsWith("default") ? this.EncryptionService.PersistentSignature : agent2.Id.ToLowerInvariant());

									legacymode = true;
								}
								catch
								{
								}
							}
						}

						if (agentPassword == userPassword)
						{
							// A match found through old storage re-saves the passkey in the
							// current format with a fresh validity, so later logins take the
							// direct path.
							if (legacymode)
							{
								if (this.Settings.GetBoolean("security.encryptstorage", true))
								{
									agentPassword = this.EncryptionService.PersistentEncrypt(userPassword);
								}

								((CrAdminHttpApplication)this.AdminSettings.Application).SaveUserPasskey(request.Url.Host, this.AdminAccess, agent2, agentPassword, DateTime.Now.AddDays(this.Settings.GetInt32("security.validity", 36500)));
							}

							var doc = ((CrAdminHttpApplication)this.AdminSettings.Application).BuildUserLoginDocument(request.Url.Host, this.AdminAccess, agent2);

							if (doc != null)
							{
								var agentNode = doc.SelectSingleNode("AgentLogin/agent");

								if (agentNode != null)
								{
									var tokenAttrib = doc.CreateAttribute("token");
									var token = new UserCredentials { UserId = agent2.Id, UserAccount = agent2.Account, SessionId = request.SessionID };
									tokenAttrib.Value = DomainSettings.AuthenticationProvider.SignAuthentication(token);
									agentNode.Attributes.Append(tokenAttrib);

									var validAttrib = agentNode.Attributes.Append(doc.CreateAttribute("validity"));
									// The validity comes from the agent's PasswordValidity in
									// round-trip format.
									validAttrib.Value = agent2.PasswordValidity.ToString("O");
								}

								request.Response.Headers.Add("Content-Type", "text/xml");
								doc.Save(request.Response.GetResponseStream());
								return;
							}
							else
							{
								request.Reject((int)HttpStatusCode.ServiceUnavailable);
								return;
							}
						}
						else
						{
							request.Reject((int)HttpStatusCode.Forbidden);
							return;
						}
					}
					else
					{
						// An unknown agent gets the same 403 as a wrong password.
						request.Reject((int)HttpStatusCode.Forbidden);
						return;
					}
				}
				else
				{
					// The challenge is a Crypto element holding a Salt. Trusted login gets the
					// load-time salt, "default" agents a hash of PersistentSignature, and other
					// known agents a hash of their id. An unknown account gets a hash of the
					// account name, so a salt is returned whether or not the account exists.
					var doc = new XmlDocument();
					{
						var cryptoNode = doc.AppendChild(doc.CreateElement("Crypto"));

						if (trustedAuthentication && (this.LoginOptions & LoginOptions.IntegratedAuthentication) != 0)
						{
							cryptoNode.AppendChild(doc.CreateElement("Salt")).AppendChild(doc.CreateTextNode(this.TrustedIdentificationSalt));
						}
						else
						{
							if (agent2 != null)
							{
								if (agent2.Id.StartsWith("default"))
									cryptoNode.AppendChild(doc.CreateElement("Salt")).AppendChild(doc.CreateTextNode(this.EncryptionService.SimpleHash(this.EncryptionService.PersistentSignature)));
								else
									cryptoNode.AppendChild(doc.CreateElement("Salt")).AppendChild(doc.CreateTextNode(this.EncryptionService.SimpleHash(agent2.Id)));
							}
							else
							{
								cryptoNode.AppendChild(doc.CreateElement("Salt")).AppendChild(doc.CreateTextNode(this.EncryptionService.SimpleHash(userAccount)));
							}
						}

						request.Response.Headers.Add("Content-Type", "text/xml");
						doc.Save(request.Response.GetResponseStream());
						return;
					}
				}
			}

			// Reached when the legacy route finds no agent or no password field.
			request.Reject((int)HttpStatusCode.BadRequest);
			return;
		}

		/// <summary>
		/// The "as" cast turns anything that isn't an Agent into null before calling the typed
		/// overload.
		/// </summary>
		public bool AuthenticateUser(object agent, string password, bool trustedAuthentication)
		{
			return AuthenticateUser(agent as Agent, password, trustedAuthentication);
		}

		public abstract bool AuthenticateUser(Agent agent, string password, bool trustedAuthentication);
	}

	/// <summary>
	/// Variant whose AuthenticateUser always returns false, so the legacy "password" route always
	/// ends in 403; the other overrides defer to the base class.
	/// </summary>
	public class DefaultAuthenticationApp : AuthenticationApp
	{
		public DefaultAuthenticationApp(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings)
		{
		}

		public override void ProcessAuthenticateRequest(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			base.ProcessAuthenticateRequest(request, commands, parameters);
		}

		public override bool AuthenticateUser(Agent agent, string password, bool trustedAuthentication)
		{
			////do not authenticate
			return false;
		}

		public override void ProcessChangePasswordRequest(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			base.ProcessChangePasswordRequest(request, commands, parameters);
		}
	}

	/// <summary>
	/// Variant that answers username/pass queries itself, whether or not
	/// compatibility.allowoldclient is set.
	/// </summary>
	public class LegacyAuthenticationApp : AuthenticationApp
	{
		public LegacyAuthenticationApp(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings)
		{
		}

		public override void ProcessAuthenticateRequest(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			////only old clients

			if (!commands.ContainsKey("username") || !commands.ContainsKey("pass") || commands.ContainsKey("password"))
			{
				base.ProcessAuthenticateRequest(request, commands, parameters);
				return;
			}

			// Looks up by account only, without the "\\" trusted handling. An unknown account gets
			// 404 here, while a wrong password gets 403.
			var agent = this.AdminAccess.GetAgentByAccount(commands["username"]);

			if (agent != null)
			{
				var userPassword = commands["pass"];

				if (this.AdminAccess.VerifyAgentPassword(agent, this.AdminAccess.EncryptPassword(userPassword)))
				{
					request.Response.SendText(agent.Id);
					return;
				}
				else
				{
					request.Reject((int)HttpStatusCode.Forbidden);
					return;
				}
			}

			request.Reject((int)HttpStatusCode.NotFound);
		}

		/// <summary>
		/// Trusted login checks the supplied value against a fixed token string through the
		/// LoginEncrypter; other logins are checked against the agent's stored password.
		/// </summary>
		public override bool AuthenticateUser(Agent agent, string password, bool trustedAuthentication)
		{
			if (trustedAuthentication)
				return this.AdminAccess.LoginEncrypter.VerifyPassword(password, "TRUSTED_TOKEN_PLACEHOLDER", true);

			return this.AdminAccess.VerifyAgentPassword(agent, password);
		}

		public override void ProcessChangePasswordRequest(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			base.ProcessChangePasswordRequest(request, commands, parameters);
		}
	}
}
