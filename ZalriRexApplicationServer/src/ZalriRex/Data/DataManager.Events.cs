/*
 * Builds and runs SQL Server table definitions and inserts from the attributed properties of a row
 * type, while ConnectionInfo only carries the settings of one connection. DataManager reflects
 * over the row type: Fields lists the [DBSerializableField] properties, IsKey picks the
 * [DBPrimaryKeyField] ones, and ColumnDefinition turns each field into the column text used both
 * by CREATE TABLE and by ALTER TABLE ADD. CreateAddManager passes the same manager, connection
 * properties and timeout to an AddManager. Before Execute, the AddManager needs AddAllFields to
 * choose the columns and SetObject to choose the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using ZalriRex.Data;

namespace ZalriRex.Shared
{
	/// <summary>
	/// One database connection of the events: its connection, the link type (ConnectionType, built by type name),
	/// whether the events table is created/updated there (Update) and whether it is used at all (UseConnection).
	/// </summary>
	public class ConnectionInfo
	{
		/// <summary>
		/// Copies each argument into its property; nothing is checked or opened here.
		/// </summary>
		public ConnectionInfo(DBConnectionProperties connectionProperties, string connectionType, bool useConnection, bool isPrimary, int connectionTimeOut, bool update)
		{
			ConnectionProperties = connectionProperties;
			ConnectionType = connectionType;
			UseConnection = useConnection;
			IsPrimary = isPrimary;
			ConnectionTimeOut = connectionTimeOut;
			Update = update;
		}

		public DBConnectionProperties ConnectionProperties { get; set; }
		public string ConnectionType { get; set; }
		public bool UseConnection { get; set; }
		public bool IsPrimary { get; set; }
		public int ConnectionTimeOut { get; set; }
		public bool Update { get; set; }
	}
}

namespace ZalriRex.Data
{
	public partial class DBConnectionProperties
	{
		/// <summary>The connection string; with a database name, the same string naming that database.</summary>
		public string GetConnectionString(string database)
		{
			// A null database returns the stored string unchanged. Otherwise the string is parsed
			// and only Initial Catalog is replaced, so "Data Source=s;Initial Catalog=a" with "b"
			// gives the same settings with Initial Catalog=b.
			if (database == null)
				return ConnectionString;
			// A null ConnectionString is parsed as an empty one, so the result then names only the
			// database.
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConnectionString ?? "");
			builder.InitialCatalog = database;
			return builder.ConnectionString;
		}
	}

	/// <summary>
	/// The table of a row type on a SQL Server database: its columns are the type's [DBSerializableField]
	/// properties, its primary key the [DBPrimaryKeyField] ones.
	/// </summary>
	public partial class DataManager
	{
		private readonly DatabasePurpose m_Purpose;
		private readonly IDbManagementAddon m_DbManagementAddon;
		private readonly DBConnectionProperties m_ConnectionProperties;
		private readonly Type m_RowType;
		private readonly string m_Table;
		private readonly int m_TimeOut;

		public DataManager(DatabasePurpose purpose, IDbManagementAddon dbManagementAddon, DBConnectionProperties connectionProperties, Type rowType, string table, int timeOut)
		{
			m_Purpose = purpose;
			m_DbManagementAddon = dbManagementAddon;
			m_ConnectionProperties = connectionProperties;
			m_RowType = rowType;
			m_Table = table;
			m_TimeOut = timeOut;
		}

		internal IEnumerable<PropertyInfo> Fields
		{
			// Evaluated anew on every access, and inherited attributes count. The column order in
			// all generated SQL is the order GetProperties returns.
			get { return m_RowType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.IsDefined(typeof(DBSerializableFieldAttribute), true)); }
		}

		internal static bool IsKey(PropertyInfo field)
		{
			return field.IsDefined(typeof(DBPrimaryKeyFieldAttribute), true);
		}

		/// <summary>
		/// Brackets the name and doubles any ']' inside it, so a]b becomes [a]]b] and stays one
		/// identifier.
		/// </summary>
		internal string Table { get { return "[" + m_Table.Replace("]", "]]") + "]"; } }

		/// <summary>Creates the table when it is missing, and adds the columns it lacks.</summary>
		public void VerifyAndUpdateStructure()
		{
			using (SqlConnection connection = m_ConnectionProperties.CreateDesignConnection())
			{
				connection.Open();
				// OBJECT_ID with type 'U' is null only when no user table of that name exists, so
				// CREATE TABLE runs at most once. The raw name goes in the @table parameter and
				// the bracketed name goes in the statement text.
				StringBuilder sql = new StringBuilder("IF OBJECT_ID(@table, 'U') IS NULL CREATE TABLE " + Table + " (");
				sql.Append(string.Join(", ", Fields.Select(ColumnDefinition)));
				// Key fields form one composite primary key in field order; with no key field the
				// table gets no primary key.
				string[] keys = Fields.Where(IsKey).Select(f => "[" + f.Name + "]").ToArray();
				if (keys.Length > 0)
					sql.Append(", PRIMARY KEY (" + string.Join(", ", keys) + ")");
				sql.Append(");");
				// COL_LENGTH is null only for a missing column. On a freshly created table these
				// ALTERs therefore do nothing, and on an existing table only new properties are
				// added. Columns that already exist are never changed.
				foreach (PropertyInfo field in Fields)
					sql.Append(" IF COL_LENGTH(@table, '" + field.Name + "') IS NULL ALTER TABLE " + Table + " ADD " + ColumnDefinition(field) + ";");

				// The whole batch runs as one command, limited to m_TimeOut seconds.
				using (SqlCommand command = new SqlCommand(sql.ToString(), connection) { CommandTimeout = m_TimeOut })
				{
					command.Parameters.AddWithValue("@table", m_Table);
					command.ExecuteNonQuery();
				}
			}
		}

		public AddManager CreateAddManager()
		{
			return new AddManager(this, m_ConnectionProperties, m_TimeOut);
		}

		private static string ColumnDefinition(PropertyInfo field)
		{
			// Fields lists only properties carrying this attribute, so index 0 exists for every
			// field passed here.
			DBSerializableFieldAttribute info = (DBSerializableFieldAttribute)field.GetCustomAttributes(typeof(DBSerializableFieldAttribute), true)[0];
			// Variant means no type was given, and the SQL type is then derived from the
			// property's CLR type.
			SqlDbType type = info.FieldType != SqlDbType.Variant ? info.FieldType : SqlType(field.PropertyType);
			string definition = "[" + field.Name + "] " + type.ToString().ToUpperInvariant();
			// Only character types take a length. Lengths 1 to 4000 are written as given; 0,
			// negative or above 4000 become MAX. For example, Length 50 gives NVARCHAR(50) and
			// 8000 gives NVARCHAR(MAX).
			if (type == SqlDbType.NVarChar || type == SqlDbType.VarChar || type == SqlDbType.Char || type == SqlDbType.NChar)
				definition += info.Length > 0 && info.Length <= 4000 ? "(" + info.Length + ")" : "(MAX)";
			if (!string.IsNullOrEmpty(info.Collate))
				definition += " COLLATE " + info.Collate;
			// Key columns are always NOT NULL whatever Nullable says, since a primary key column
			// cannot hold nulls.
			return definition + (info.Nullable && !IsKey(field) ? " NULL" : " NOT NULL");
		}

		private static SqlDbType SqlType(Type type)
		{
			// Enums are stored as INT. Any type not listed falls through to NVARCHAR, including
			// string and nullable types such as int?.
			if (type == typeof(int) || type.IsEnum) return SqlDbType.Int;
			if (type == typeof(long)) return SqlDbType.BigInt;
			if (type == typeof(bool)) return SqlDbType.Bit;
			if (type == typeof(DateTime)) return SqlDbType.DateTime;
			if (type == typeof(double)) return SqlDbType.Float;
			if (type == typeof(float)) return SqlDbType.Real;
			if (type == typeof(decimal)) return SqlDbType.Decimal;
			return SqlDbType.NVarChar;
		}
	}

	/// <summary>Inserts rows of a DataManager's type into its table.</summary>
	public class AddManager
	{
		private readonly DataManager m_Manager;
		private readonly DBConnectionProperties m_ConnectionProperties;
		private readonly int m_TimeOut;
		/// <summary>
		/// The columns to insert; empty until AddAllFields fills it.
		/// </summary>
		private readonly List<PropertyInfo> m_Fields = new List<PropertyInfo>();
		private object m_Row;

		internal AddManager(DataManager manager, DBConnectionProperties connectionProperties, int timeOut)
		{
			m_Manager = manager;
			m_ConnectionProperties = connectionProperties;
			m_TimeOut = timeOut;
		}

		/// <summary>Inserts only when no row has the same primary key.</summary>
		public bool CheckPKBeforeInsert { get; set; }

		public void AddAllFields()
		{
			// Cleared first so repeated calls do not duplicate columns.
			m_Fields.Clear();
			m_Fields.AddRange(m_Manager.Fields);
		}

		public void SetObject(object row)
		{
			m_Row = row;
		}

		/// <summary>Inserts the row; answers the rows inserted.</summary>
		public int Execute()
		{
			// Each column is bound to a parameter of the same name, so field Id gives [Id] and
			// @Id.
			string columns = string.Join(", ", m_Fields.Select(f => "[" + f.Name + "]"));
			string values = string.Join(", ", m_Fields.Select(f => "@" + f.Name));
			string sql = "INSERT INTO " + m_Manager.Table + " (" + columns + ") VALUES (" + values + ")";
			// The existence test compares the key fields among the chosen columns. With no key
			// among them, DefaultIfEmpty supplies "1 = 0", so NOT EXISTS is true and the row is
			// inserted.
			if (CheckPKBeforeInsert)
				sql = "IF NOT EXISTS (SELECT 1 FROM " + m_Manager.Table + " WHERE "
					+ string.Join(" AND ", m_Fields.Where(DataManager.IsKey).Select(f => "[" + f.Name + "] = @" + f.Name).DefaultIfEmpty("1 = 0")) + ") " + sql;

			// A new connection is made per call and is closed by the using blocks.
			using (SqlConnection connection = m_ConnectionProperties.CreateConnection())
			using (SqlCommand command = new SqlCommand(sql, connection) { CommandTimeout = m_TimeOut })
			{
				foreach (PropertyInfo field in m_Fields)
					command.Parameters.AddWithValue("@" + field.Name, field.GetValue(m_Row, null) ?? DBNull.Value);
				connection.Open();
				// Gives 1 for an inserted row. When CheckPKBeforeInsert finds the key already
				// present, nothing is inserted and the result is not 1.
				return command.ExecuteNonQuery();
			}
		}
	}
}
