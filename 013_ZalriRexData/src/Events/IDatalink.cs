using System;
using System.Collections;
using System.Data;

namespace ZalriRex.Data
{
	/// <summary>
	/// A link to one database, built by type name from a connection's ConnectionType: inserts rows,
	/// runs queries and holds the transaction of its connection.
	/// </summary>
	public interface IDatalink
	{
		bool DebugActive { get; set; }

		/// <summary>The connection string of the database.</summary>
		string ConnectionProperties { set; }

		/// <summary>The error of the last call that failed.</summary>
		Exception LastException { get; }

		void BeginTransaction();

		bool CommitTransaction();

		void RollbackTransaction();

		/// <summary>Inserts one row: fields[i] takes values[i]. Answers the rows inserted, or a value below 0 on error.</summary>
		int Insert(ArrayList fields, ArrayList values, string table);

		IDataReader Select(string query);
	}
}
