/*
 * Runs the TdsServer project as a separate process that accepts System.Data.SqlClient connections
 * and carries out their statements on PostgreSQL, and tests that through SqlClient.
 * TdsServerStandIn finds or builds the executable, starts it on a free port read from its first
 * output line, creates a database with a random name and drops it again on Dispose. TdsServerTests
 * opens one connection per test, runs parameterised statements through it and checks rows, nulls,
 * row counts, error numbers and a refused login.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The SQL Server stand-in (stubs/TdsServer) as its own process, running the statements on PostgreSQL, which
	/// the setting BACKEND_POSTGRES points at (host:port, 127.0.0.1:5432 unless set; role and password in
	/// BACKEND_POSTGRES_USER / BACKEND_POSTGRES_PASSWORD, backend / backend unless set). It creates a database of
	/// its own through the stand-in (or leaves that to its user) and drops it at the end.
	/// </summary>
	public sealed class TdsServerStandIn : IDisposable
	{
		public static readonly string User = Environment.GetEnvironmentVariable("BACKEND_POSTGRES_USER") ?? "backend";
		public static readonly string Password = Environment.GetEnvironmentVariable("BACKEND_POSTGRES_PASSWORD") ?? "backend";
		private readonly Process m_Process;
		public readonly int Port;
		/// <summary>
		/// Twelve hex digits of a GUID behind a fixed prefix give each instance its own database
		/// name.
		/// </summary>
		public readonly string Database = "tds_" + Guid.NewGuid().ToString("N").Substring(0, 12);

		public TdsServerStandIn(bool createDatabase = true)
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries until the TdsServer project is found; if no parent
			// holds it, the directory turns null and Path.Combine throws.
			while (!File.Exists(Path.Combine(root, "stubs", "TdsServer", "TdsServer.csproj")))
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			string project = Path.Combine(root, "stubs", "TdsServer");
			string exe = Path.Combine(project, "bin", "Debug", "net48", "TdsServer.exe");
			// The project is only built when the executable is missing, so an existing build is
			// reused as it is.
			if (!File.Exists(exe))
				Run("dotnet", "build \"" + project + "\" -c Debug").WaitForExit();

			string postgres = Environment.GetEnvironmentVariable("BACKEND_POSTGRES") ?? "127.0.0.1:5432";
			// Port 0 lets the process take any free port; the trace flag is a bool appended as
			// text, True or False.
			m_Process = Run("mono", "\"" + exe + "\" --port 0 --postgres " + postgres + " --trace " + (Environment.GetEnvironmentVariable("BACKEND_TDS_TRACE") == "1"));
			string first = m_Process.StandardOutput.ReadLine();
			Assert.StartsWith("listening on ", first);
			// The number after "listening on " on the first output line is the port that every
			// connection string uses.
			Port = int.Parse(first.Substring("listening on ".Length));
			if (createDatabase)
				Execute("postgres", "CREATE DATABASE " + Database);
		}

		public string ConnectionString(string database = null, string password = null)
		{
			// With pooling off, disposing a connection ends it at the server, so no idle
			// connection stays on the database that Dispose drops.
			return "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + (database ?? Database) + ";User ID=" + User
				+ ";Password=" + (password ?? Password) + ";Pooling=false";
		}

		private void Execute(string database, string statement)
		{
			using (var connection = new SqlConnection(ConnectionString(database)))
			{
				connection.Open();
				new SqlCommand(statement, connection).ExecuteNonQuery();
			}
		}

		private static Process Run(string program, string arguments)
		{
			return Process.Start(new ProcessStartInfo(program, arguments)
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
		}

		public void Dispose()
		{
			try
			{
				// The drop runs from the postgres database, since PostgreSQL refuses to drop a
				// database that the connection itself is using.
				Execute("postgres", "DROP DATABASE IF EXISTS " + Database);
			}
			finally
			{
				// If the process has not exited 5 seconds after its standard input is closed, it
				// is killed, and this runs even when the drop throws.
				m_Process.StandardInput.Close();
				if (!m_Process.WaitForExit(5000))
					m_Process.Kill();
			}
		}
	}

	/// <summary>System.Data.SqlClient against the SQL Server stand-in.</summary>
	public class TdsServerTests : IDisposable
	{
		/// <summary>
		/// The field initializer starts the process and creates the database before the constructor
		/// opens a connection to it.
		/// </summary>
		private readonly TdsServerStandIn server = new TdsServerStandIn();
		private readonly SqlConnection connection;

		public TdsServerTests()
		{
			connection = new SqlConnection(server.ConnectionString());
			connection.Open();
		}

		public void Dispose()
		{
			connection.Dispose();
			// The connection is disposed before the server so that nothing holds the database
			// while it is dropped.
			server.Dispose();
		}

		private SqlCommand Command(string text, params object[] namesAndValues)
		{
			var command = new SqlCommand(text, connection);
			// Arguments come as name, value pairs, so ("@ID", 1) adds one parameter; a trailing
			// name with no value is skipped.
			for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
				command.Parameters.AddWithValue((string) namesAndValues[i], namesAndValues[i + 1]);
			return command;
		}

		[Fact]
		public void RunsParameterisedStatementsAndReturnsTheirRows()
		{
			Command(@"CREATE TABLE [dbo].[Item] ([ID] int NOT NULL, [Big] bigint NULL, [Done] bit NULL, [Name] nvarchar(MAX) NULL,
				[Created] datetime NULL, [Key] uniqueidentifier NULL, [Data] varbinary(MAX) NULL)").ExecuteNonQuery();
			var created = new DateTime(2026, 12, 14, 10, 30, 15, 500);
			var key = Guid.NewGuid();
			const string insert = "INSERT INTO [dbo].[Item] ([ID], [Big], [Done], [Name], [Created], [Key], [Data]) VALUES (@ID, @Big, @Done, @Name, @Created, @Key, @Data)";

			Assert.Equal(1, Command(insert, "@ID", 1, "@Big", 5000000000L, "@Done", true, "@Name", "Zoë's mail",
				"@Created", created, "@Key", key, "@Data", new byte[] { 1, 2, 255 }).ExecuteNonQuery());
			Assert.Equal(1, Command(insert, "@ID", 2, "@Big", DBNull.Value, "@Done", DBNull.Value, "@Name", DBNull.Value,
				"@Created", DBNull.Value, "@Key", DBNull.Value, "@Data", DBNull.Value).ExecuteNonQuery());

			using (SqlDataReader reader = Command("SELECT * FROM [dbo].[Item] WHERE [ID] = @ID", "@ID", 1).ExecuteReader())
			{
				Assert.True(reader.Read());
				Assert.Equal(1, reader.GetInt32(reader.GetOrdinal("ID")));
				Assert.Equal(5000000000L, reader.GetInt64(reader.GetOrdinal("Big")));
				Assert.True(reader.GetBoolean(reader.GetOrdinal("Done")));
				Assert.Equal("Zoë's mail", reader["Name"]);
				Assert.Equal(created, reader["Created"]);
				Assert.Equal(key, reader["Key"]);
				Assert.Equal(new byte[] { 1, 2, 255 }, reader["Data"]);
				Assert.False(reader.Read());
			}
			using (SqlDataReader reader = Command("SELECT [Big], [Done], [Name], [Created], [Key], [Data] FROM [dbo].[Item] WHERE [ID] = 2").ExecuteReader())
			{
				Assert.True(reader.Read());
				for (int i = 0; i < reader.FieldCount; i++)
					Assert.True(reader.IsDBNull(i));
			}

			// Both rows have an ID of at least 1, so the update is expected to report 2 rows.
			Assert.Equal(2, Command("UPDATE [dbo].[Item] SET [Name] = @Name WHERE [ID] >= @ID", "@Name", "renamed", "@ID", 1).ExecuteNonQuery());
			// The scalar is boxed, so the count has to come back as an int to equal 2.
			Assert.Equal(2, Command("SELECT COUNT(*) FROM [dbo].[Item] WHERE [Name] = N'renamed'").ExecuteScalar());
			Assert.Equal(1, Command("DELETE FROM [dbo].[Item] WHERE [ID] = @ID", "@ID", 1).ExecuteNonQuery());
			// Only the row with ID 2 remains after the delete.
			Assert.Equal(2, Command("SELECT [ID] FROM [dbo].[Item]").ExecuteScalar());
		}

		[Fact]
		public void AFailingStatementThrowsSqlExceptionAndTheConnectionGoesOn()
		{
			var error = Assert.Throws<SqlException>(() => Command("SELECT [ID] FROM [dbo].[Missing] WHERE [ID] = @ID", "@ID", 1).ExecuteScalar());

			// A missing table should give the same error number SQL Server reports for an invalid
			// object name, with the table name in the message.
			Assert.Equal(208, error.Number);
			Assert.Contains("missing", error.Message);
			Assert.Throws<SqlException>(() => Command("SELECT * FROM [dbo].[Missing]").ExecuteReader());
			// After two failures the same connection still runs a parameterised statement, 2 + 1.
			Assert.Equal(3, Command("SELECT @A + 1", "@A", 2).ExecuteScalar());
		}

		[Fact]
		public void AWrongPasswordIsRefused()
		{
			using (var refused = new SqlConnection(server.ConnectionString(password: "wrong")))
			{
				var error = Assert.Throws<SqlException>(() => refused.Open());
				// The expected number is the one SQL Server gives for a failed login.
				Assert.Equal(18456, error.Number);
			}
		}
	}
}
