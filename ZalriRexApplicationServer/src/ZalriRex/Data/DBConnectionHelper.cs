using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.Data
{
	/// <summary>How to reach a database: the connection string of a setting.</summary>
	public partial class DBConnectionProperties
	{
		public DBConnectionProperties(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; private set; }
	}

	public static partial class DBConnectionHelper
	{
		/// <summary>The database that the application's setting of that name defines.</summary>
		public static DBConnectionProperties GetDBConnectionProperties(HttpDomainSettings domainSettings, IApplicationDefinition appDefinition, string settingName)
		{
			return new DBConnectionProperties(appDefinition.Settings[settingName]);
		}
	}
}
