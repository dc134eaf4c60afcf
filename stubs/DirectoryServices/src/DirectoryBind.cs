// Stands in for the simple bind under System.DirectoryServices' LdapConnection and PrincipalContext: a real LDAP v3 simple
// bind through Novell.Directory.Ldap. A name without "=" binds as uid=<name>,<the directory's first naming context>.
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
	internal static class DirectoryBind
	{
		/// <summary>Binds as the user on "host[:port]" (port 389 by default); a refused bind throws LdapException with the LDAP result code.</summary>
		internal static void Bind(string server, string userName, string password)
		{
			if (string.IsNullOrEmpty(server))
				throw new LdapException(81, "The LDAP server is unavailable.");

			int colon = server.LastIndexOf(':');
			var connection = new Novell.Directory.Ldap.LdapConnection();
			try
			{
				connection.Connect(colon < 0 ? server : server.Substring(0, colon), colon < 0 ? 389 : int.Parse(server.Substring(colon + 1)));

				string dn = userName ?? "";
				if (dn.Length > 0 && dn.IndexOf('=') < 0)
					dn = "uid=" + Escape(dn) + "," + connection.Read("", new[] { "namingContexts" }).getAttribute("namingContexts").StringValue;

				connection.Bind(3, dn, password ?? "");
			}
			catch (Novell.Directory.Ldap.LdapException ex)
			{
				throw new LdapException(ex.ResultCode, ex.LdapErrorMessage ?? ex.Message);
			}
			finally
			{
				if (connection.Connected)
					connection.Disconnect();
			}
		}

		/// <summary>An attribute value as RFC 4514 writes it in a DN.</summary>
		private static string Escape(string value)
		{
			var text = new System.Text.StringBuilder();
			for (int index = 0; index < value.Length; index++)
			{
				char c = value[index];
				if (",+\"\\<>;".IndexOf(c) >= 0 || (index == 0 && (c == '#' || c == ' ')) || (index == value.Length - 1 && c == ' '))
					text.Append('\\');
				text.Append(c);
			}
			return text.ToString();
		}
	}
}
