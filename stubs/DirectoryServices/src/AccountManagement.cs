// Stands in for System.DirectoryServices.AccountManagement's PrincipalContext, ContextType and ContextOptions (not in Mono):
// a Domain or ApplicationDirectory context names its server "host[:port]" and validates by a real simple bind. The local
// machine store and Negotiate, signing, sealing or SSL binds need Windows and are refused.
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Machine = 0,
		Domain = 1,
		ApplicationDirectory = 2
	}

	[Flags]
	public enum ContextOptions
	{
		Negotiate = 1,
		SimpleBind = 2,
		SecureSocketLayer = 4,
		Signing = 8,
		Sealing = 16,
		ServerBind = 32
	}

	public class PrincipalContext : IDisposable
	{
		private readonly string name;

		public PrincipalContext(ContextType contextType) : this(contextType, null)
		{
		}

		public PrincipalContext(ContextType contextType, string name)
		{
			if (contextType == ContextType.Machine)
				throw new PlatformNotSupportedException("The local machine's account store needs Windows.");
			this.name = name;
		}

		/// <summary>A simple bind as the user: false when the directory refuses the credentials (49).</summary>
		public bool ValidateCredentials(string userName, string password)
		{
			try
			{
				DirectoryBind.Bind(name, userName, password);
				return true;
			}
			catch (LdapException ex) when (ex.ErrorCode == 49)
			{
				return false;
			}
		}

		public bool ValidateCredentials(string userName, string password, ContextOptions options)
		{
			if ((options & ~ContextOptions.ServerBind) != ContextOptions.SimpleBind)
				throw new LdapException(82, "A local error occurred: " + options + " binds need Windows.");
			return ValidateCredentials(userName, password);
		}

		public void Dispose()
		{
		}
	}
}
