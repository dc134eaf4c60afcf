// Stands in for System.DirectoryServices.Protocols' LdapConnection, LdapDirectoryIdentifier, LdapSessionOptions, LdapException
// and AuthType (Mono's LdapConnection throws "not implemented"): a Basic bind is a real simple bind; binds that need Windows
// (Negotiate, Kerberos, NTLM, ...) are refused with "local error" (82), as on a machine without them.
using System.Net;

namespace System.DirectoryServices.Protocols
{
	public enum AuthType
	{
		Anonymous = 0,
		Basic = 1,
		Negotiate = 2,
		Ntlm = 3,
		Digest = 4,
		Sicily = 5,
		Dpa = 6,
		Msn = 7,
		External = 8,
		Kerberos = 9
	}

	public class LdapDirectoryIdentifier
	{
		internal readonly string Server;

		/// <summary>The server as "host[:port]".</summary>
		public LdapDirectoryIdentifier(string server)
		{
			Server = server;
		}
	}

	public class LdapSessionOptions
	{
		public bool Sealing { get; set; }
		public bool Signing { get; set; }
	}

	public class LdapException : Exception
	{
		public LdapException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		/// <summary>The LDAP result code: 49 for invalid credentials.</summary>
		public int ErrorCode { get; }
	}

	public class LdapConnection : IDisposable
	{
		private readonly LdapDirectoryIdentifier identifier;
		private readonly AuthType authType;
		private NetworkCredential credential;

		public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
		{
			this.identifier = identifier;
			this.credential = credential;
			this.authType = authType;
		}

		public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

		public NetworkCredential Credential
		{
			set { credential = value; }
		}

		public void Bind()
		{
			if (authType != AuthType.Basic)
				throw new LdapException(82, "A local error occurred: " + authType + " binds need Windows.");

			DirectoryBind.Bind(identifier.Server, credential?.UserName, credential?.Password);
		}

		public void Dispose()
		{
		}
	}
}
