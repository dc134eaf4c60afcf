using ZalriRex.Data;

namespace ZalriRex.ApplicationServer.Configuration
{
	public partial class HttpDomainSettings
	{
		/// <summary>The domain's database management, told of the databases the parts create; none when null.</summary>
		public IDbManagementAddon DbManagementAddon { get; set; }
	}
}
