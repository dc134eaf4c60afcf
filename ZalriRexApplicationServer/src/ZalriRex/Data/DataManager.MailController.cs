using System;
using System.Data;
using System.Data.SqlClient;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Data
{
	/// <summary>Database set-up shared by the parts that keep their own tables.</summary>
	public partial class DataManager
	{
		/// <summary>The database a part uses when its connection names none.</summary>
		public const string NCS_DB_DEFAULT_NAME = "NCS";

		/// <summary>Creates the roles of DbRole that the connected database lacks.</summary>
		public static void CreateDefaultRoles(SqlConnection connection)
		{
			foreach (DbRole role in Enum.GetValues(typeof(DbRole)))
			{
				using (SqlCommand command = connection.CreateCommand())
				{
					command.CommandText = "IF DATABASE_PRINCIPAL_ID(@role) IS NULL EXEC('CREATE ROLE [" + role + "]')";
					command.CommandType = CommandType.Text;
					command.Parameters.AddWithValue("@role", role.ToString());
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>Grants the rights to the role on every object of the schema.</summary>
		public static void GrantPermissions(SqlConnection connection, string schema, DbRole role, DbPermission permission)
		{
			string rights = string.Join(", ", Array.FindAll(new[] { DbPermission.Select, DbPermission.Insert, DbPermission.Update, DbPermission.Delete }, p => (permission & p) == p)).ToUpperInvariant();

			if (rights.Length == 0)
				return;

			using (SqlCommand command = connection.CreateCommand())
			{
				command.CommandText = "GRANT " + rights + " ON SCHEMA::[" + schema.Replace("]", "]]") + "] TO [" + role + "]";
				command.CommandType = CommandType.Text;
				command.ExecuteNonQuery();
			}
		}
	}

	public partial class DBConnectionProperties
	{
		public SqlConnection CreateConnection()
		{
			return new SqlConnection(ConnectionString);
		}

		/// <summary>The connection that creates the database's objects (the same account here).</summary>
		public SqlConnection CreateDesignConnection()
		{
			return new SqlConnection(ConnectionString);
		}

		public string GetDesignConnectionStringNoInitialCatalog()
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConnectionString ?? "");
			builder.Remove("Initial Catalog");
			return builder.ConnectionString;
		}

		/// <summary>Whether the database can be opened within the time (milliseconds).</summary>
		public bool VerifyConnection(int timeout)
		{
			try
			{
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConnectionString ?? "");
				builder.ConnectTimeout = Math.Max(1, timeout / 1000);

				using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
					connection.Open();

				return true;
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
				return false;
			}
		}
	}

	public static partial class SqlConnectionExtensions
	{
		/// <summary>Logs the connection's state changes and the server's messages.</summary>
		public static void MonitorConnection(this SqlConnection connection)
		{
			connection.StateChange += (sender, e) => BaseApplication.Monitoring.Log("SQL connection " + connection.DataSource + ": " + e.CurrentState, MonitoringLevel.Verbose);
			connection.InfoMessage += (sender, e) => BaseApplication.Monitoring.Log("SQL server " + connection.DataSource + ": " + e.Message, MonitoringLevel.Verbose);
		}
	}
}
