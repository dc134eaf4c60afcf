/*
 * Signs on through the server in two ways and checks the identity that the returned token carries.
 * One way is a password check against the directory, run once for each auth mode and bind option
 * pair. The other is a ticket login posted as the request body. Each test builds its own server
 * inside a using block and decodes the token with the domain's bearer authentication provider.
 */
using System;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The directory sign-on (LdapAuthenticationApp against the slapd that .ci/run starts from
	/// ApplicationServerHost/directory, at BACKEND_LDAP or 127.0.0.1:3389) and the Kerberos ticket login, through the server.
	/// </summary>
	public class DirectorySignOnTests
	{
		private static readonly string Directory = Environment.GetEnvironmentVariable("BACKEND_LDAP") ?? "127.0.0.1:3389";

		[Theory]
		[InlineData("LDAP", "Basic")]
		[InlineData("DS", "SimpleBind")]
		public void DirectoryPassword_SignsOnByAccountThenByEmployeeId(string mode, string options)
		{
			// The entry takes its auth mode and context options from the theory row and points the
			// application at the directory endpoint.
			using (var server = new SignOnServer((settings, folder) => settings.Applications.Add(SignOnServer.Entry("ldap", "Belnolia.Applications.LdapAuthenticationApp, Belnolia.Applications",
				"compatibility.allowoldclient", "true", "authMode", mode, "contextType", "ApplicationDirectory", "contextOptions", options, "server", Directory))))
			{
				var alice = server.Send("GET", "ldap/?action=authenticate&username=alice&password=Dir-Alice-1");
				Assert.Equal(200, alice.Status);
				// The agent id comes from the AgentLogin/agent element, and its token decodes back
				// to the same id.
				Assert.Equal("A1", alice.Xml().SelectSingleNode("AgentLogin/agent/@id").Value);
				var provider = (Belnolia.Applications.BearerAuthenticationProvider)server.Server.DomainSettings.AuthenticationProvider;
				Assert.Equal("A1", provider.ReadIdentity(alice.Xml().SelectSingleNode("AgentLogin/agent/@token").Value));
				// A wrong password and an empty password are both refused with 403.
				Assert.Equal(403, server.Send("GET", "ldap/?action=authenticate&username=alice&password=Dir-Bob-1").Status);
				Assert.Equal(403, server.Send("GET", "ldap/?action=authenticate&username=alice&password=").Status);
				Assert.Equal("B2", server.Send("GET", "ldap/?action=authenticate&username=bob&password=Dir-Bob-1").Xml().SelectSingleNode("AgentLogin/agent/@id").Value);
			}
		}

		[Fact]
		public void Ticket_OfAnEmployeeIdGivesATokenExpiredForgedOrUnknownAreRefused()
		{
			using (var server = new SignOnServer())
			{
				// The body is a fresh GUID, a dot and the base64 ticket, sent with the ticket
				// content type.
				Func<string, TimeSpan, SignOnServer.Reply> login = (name, lifetime) => server.Send("POST", "signon/?action=authenticate",
					Guid.NewGuid().ToString("N") + "." + Convert.ToBase64String(KerberosStub.TicketAuthority.Issue(name, lifetime)), contentType: "application/x-ticket");

				var reply = login("bsmith", TimeSpan.FromMinutes(5));
				Assert.Equal(200, reply.Status);
				var agent = reply.Xml().SelectSingleNode("AgentLogin/agent");
				var provider = (Belnolia.Applications.BearerAuthenticationProvider)server.Server.DomainSettings.AuthenticationProvider;
				Assert.Equal("B2", provider.ReadIdentity(agent.Attributes["token"].Value));
				// The validity attribute must parse to a time after now.
				Assert.True(DateTime.Parse(agent.Attributes["validity"].Value).ToUniversalTime() > DateTime.UtcNow);

				// A negative lifetime makes the ticket already expired when sent, so it is refused
				// with 403.
				Assert.Equal(403, login("bsmith", TimeSpan.FromMinutes(-1)).Status);
				// The bytes of a ticket issued for another name are altered after issue, so they
				// no longer match what was issued, and the ticket is refused.
				string ticket = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(KerberosStub.TicketAuthority.Issue("nobody", TimeSpan.FromMinutes(5))).Replace("nobody", "bsmith")));
				Assert.Equal(403, server.Send("POST", "signon/?action=authenticate", "x." + ticket, contentType: "application/x-ticket").Status);
				// A well-formed ticket for a name with no agent gives 401 and a Bearer challenge
				// rather than 403.
				var unknown = login("nobody", TimeSpan.FromMinutes(5));
				Assert.Equal(401, unknown.Status);
				Assert.StartsWith("Bearer", unknown.Headers["WWW-Authenticate"]);
			}
		}
	}
}
