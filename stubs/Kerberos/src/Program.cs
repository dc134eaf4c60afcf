// Stands in for a Kerberos client's ticket request: prints the body that the desktop's integrated login posts with
// Content-Type application/x-ticket ("<guid>.<base64 ticket>"), for the name, valid for the minutes (default 60).
using System;

namespace KerberosStub
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: mono KerberosStub.exe <name> [minutes]  (run the copy beside the server: it shares its key)");
				return 2;
			}
			var lifetime = TimeSpan.FromMinutes(args.Length > 1 ? double.Parse(args[1]) : 60);
			Console.WriteLine(Guid.NewGuid().ToString("N") + "." + Convert.ToBase64String(TicketAuthority.Issue(args[0], lifetime)));
			return 0;
		}
	}
}
