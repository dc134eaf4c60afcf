// Stands in for System.IdentityModel.Tokens.KerberosReceiverSecurityToken (Mono's throws "not implemented"): the ticket is
// checked by the stand-in's TicketAuthority; an expired, forged or unreadable one gives an identity that is not authenticated.
using System.Security.Claims;

namespace System.IdentityModel.Tokens
{
	public class KerberosReceiverSecurityToken
	{
		public KerberosReceiverSecurityToken(byte[] request)
		{
			string name;
			DateTime validFrom, validTo;
			bool valid = KerberosStub.TicketAuthority.Check(request, out name, out validFrom, out validTo);
			ValidTo = validTo;
			WindowsIdentity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name ?? "") }, valid ? "Kerberos" : null);
		}

		/// <summary>The ticket's client: authenticated (by "Kerberos") only for a valid ticket.</summary>
		public ClaimsIdentity WindowsIdentity { get; }

		public DateTime ValidTo { get; }
	}
}
