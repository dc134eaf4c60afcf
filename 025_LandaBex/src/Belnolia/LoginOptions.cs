using System;

namespace Belnolia
{
	/// <summary>The sign-on's login options as its settings document names them (the server's LoginOptions), and BypassLogin.</summary>
	[Flags]
	public enum LoginOptions
	{
		None = 0,
		IntegratedAuthentication = 1,
		UseComputerName = 2,
		/// <summary>Log in as the Windows user instead of the typed account.</summary>
		BypassLogin = 4,
	}
}
