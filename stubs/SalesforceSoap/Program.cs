// Stands in for the CRM's partner SOAP server: entry point (see SoapServer.cs).
namespace SFContactsProvider.SFS
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			return 0;
		}
	}
}
