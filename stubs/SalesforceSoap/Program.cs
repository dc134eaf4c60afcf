// Stands in for the CRM's partner SOAP server: runs SoapServer until the input ends.
using System;

namespace SFContactsProvider.SFS
{
	public static class Program
	{
		/// <summary>SalesforceSoap.exe &lt;state file&gt; [--port N]: serves http://127.0.0.1:N/services/Soap/u/ (default 8089).</summary>
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: SalesforceSoap.exe <state file> [--port N]");
				return 2;
			}
			int port = 8089;
			int i = Array.IndexOf(args, "--port");
			if (i >= 0 && i + 1 < args.Length)
				port = int.Parse(args[i + 1]);
			using (SoapServer server = new SoapServer(args[0], port))
			{
				Console.WriteLine("Serving " + server.Url);
				while (Console.ReadLine() != null)
				{
				}
			}
			return 0;
		}
	}
}
