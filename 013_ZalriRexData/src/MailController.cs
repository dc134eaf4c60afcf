using System.Data.SqlClient;

namespace ZalriRex.Data
{
	/// <summary>The database roles that the server's databases grant their objects to.</summary>
	public enum DbRole
	{
		Public_U1,
		Scheduler_C1,
		Queue_C2,
	}

	/// <summary>Rights granted to a role on a schema.</summary>
	[System.Flags]
	public enum DbPermission
	{
		None = 0,
		Select = 0x1,
		Insert = 0x2,
		Update = 0x4,
		Delete = 0x8,
		All = Select | Insert | Update | Delete,
	}

	/// <summary>What a database is kept for.</summary>
	public enum DatabasePurpose
	{
		Main,
		Information,
	}

	/// <summary>The domain's database management: told when a part has created a database.</summary>
	public interface IDbManagementAddon
	{
		void DatabaseCreated(SqlConnection connection, DatabasePurpose purpose);
	}
}
