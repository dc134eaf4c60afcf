/*
 * Runs inserts and queries against PostgreSQL through Npgsql, remembering the last failure in
 * LastException. The shared connection and transaction fields are set only by BeginTransaction and
 * cleared by EndTransaction, and Insert and Select test m_Transaction to choose between that
 * connection and one of their own.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using Npgsql;

namespace ZalriRex.Data
{
	/// <summary>
	/// The link to a PostgreSQL database (connection type "ZalriRex.Data.PostgreSqlDatalink, ZalriRex.Data").
	/// Table and field names are quoted as given. Outside a transaction each call uses a connection of its own;
	/// between BeginTransaction and Commit/RollbackTransaction every call runs in that transaction.
	/// </summary>
	public class PostgreSqlDatalink : IDatalink
	{
		private string m_ConnectionString;
		private NpgsqlConnection m_Connection;
		private NpgsqlTransaction m_Transaction;

		public bool DebugActive { get; set; }

		public string ConnectionProperties
		{
			set { m_ConnectionString = value; }
		}

		public Exception LastException { get; private set; }

		public void BeginTransaction()
		{
			m_Connection = Open();
			// The connection stays open in m_Connection until Commit or Rollback ends the
			// transaction.
			m_Transaction = m_Connection.BeginTransaction();
		}

		public bool CommitTransaction()
		{
			try
			{
				m_Transaction.Commit();
				return true;
			}
			catch (Exception e)
			{
				LastException = e;
				return false;
			}
			finally
			{
				// Runs even when Commit throws, so a failed commit also closes the connection and
				// leaves no transaction behind.
				EndTransaction();
			}
		}

		public void RollbackTransaction()
		{
			try
			{
				// An exception from Rollback reaches the caller, but the connection is still
				// released.
				m_Transaction.Rollback();
			}
			finally
			{
				EndTransaction();
			}
		}

		public int Insert(ArrayList fields, ArrayList values, string table)
		{
			StringBuilder names = new StringBuilder();
			StringBuilder parameters = new StringBuilder();
			try
			{
				NpgsqlConnection connection = m_Transaction != null ? m_Connection : Open();
				try
				{
					using (NpgsqlCommand command = new NpgsqlCommand { Connection = connection, Transaction = m_Transaction })
					{
						for (int i = 0; i < fields.Count; i++)
						{
							// Fields and values pair by index; e.g. ["Id", "Name"] into T gives
							// INSERT INTO "T" ("Id", "Name") VALUES (@p0, @p1).
							names.Append(i == 0 ? "" : ", ").Append(Quote((string)fields[i]));
							parameters.Append(i == 0 ? "@p" : ", @p").Append(i);
							// A null value is sent as SQL NULL.
							command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
						}
						command.CommandText = "INSERT INTO " + Quote(table) + " (" + names + ") VALUES (" + parameters + ")";
						return command.ExecuteNonQuery();
					}
				}
				finally
				{
					// Only a connection opened by this call is disposed; the transaction's
					// connection stays open for the next call.
					if (m_Transaction == null)
						connection.Dispose();
				}
			}
			catch (Exception e)
			{
				LastException = e;
				// Any failure, opening the connection included, gives -1 instead of the affected
				// row count.
				return -1;
			}
		}

		/// <summary>The rows of the query; outside a transaction, closing the reader closes its connection.</summary>
		public IDataReader Select(string query)
		{
			if (m_Transaction != null)
				return new NpgsqlCommand(query, m_Connection, m_Transaction).ExecuteReader();

			NpgsqlConnection connection = Open();
			try
			{
				// CloseConnection hands the connection to the reader, so the caller must close the
				// reader to release it.
				return new NpgsqlCommand(query, connection).ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch (Exception e)
			{
				LastException = e;
				// On failure the reader never takes ownership, so the connection is disposed here
				// before rethrowing.
				connection.Dispose();
				throw;
			}
		}

		private NpgsqlConnection Open()
		{
			NpgsqlConnection connection = new NpgsqlConnection(m_ConnectionString);
			connection.Open();
			return connection;
		}

		private void EndTransaction()
		{
			m_Transaction = null;
			if (m_Connection != null)
				m_Connection.Dispose();
			m_Connection = null;
		}

		private static string Quote(string name)
		{
			// Embedded quotes are doubled: my"tab becomes "my""tab".
			return "\"" + name.Replace("\"", "\"\"") + "\"";
		}
	}
}
