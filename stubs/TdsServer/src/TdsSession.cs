// Stands in for SQL Server's side of one client connection (MS-TDS 7.4): PRELOGIN (encryption not supported),
// LOGIN7, SQLBatch, RPC sp_executesql with typed parameters and RPC calls of procedures, answered with
// COLMETADATA/ROW/DONE/ERROR/ENVCHANGE/LOGINACK tokens from the results of the statements run on PostgreSQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace TdsServer
{
	public class TdsSession
	{
		private const byte PacketBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06,
			PacketLogin = 0x10, PacketPreLogin = 0x12;
		private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
		/// <summary>
		/// Replies go in 4096-byte packets whatever size the client asks for in LOGIN7, while SQL
		/// Server takes the requested size.
		/// </summary>
		private const int PacketSize = 4096;
		private static readonly byte[] s_Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly DateTime s_BaseDate = new DateTime(1900, 1, 1);

		private readonly TcpClient m_Client;
		private readonly NetworkStream m_Stream;
		private readonly ServerSettings m_Settings;
		private NpgsqlConnection m_Connection;
		private string m_Database, m_User, m_Password;

		public TdsSession(TcpClient client, ServerSettings settings)
		{
			m_Client = client;
			m_Stream = client.GetStream();
			m_Settings = settings;
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] message;
				while ((message = ReadMessage(out type)) != null)
				{
					var reply = new TokenWriter();
					switch (type)
					{
						case PacketPreLogin: PreLogin(reply); break;
						case PacketLogin:
							if (!Login(message, reply))
							{
								Send(reply);
								return;
							}
							break;
						case PacketBatch: Batch(message, reply); break;
						case PacketRpc: Rpc(message, reply); break;
						case PacketAttention: reply.Done(0xFD, DoneAttention, 0, 0); break;
						default:
							reply.Error(40000, 16, "request type " + type + " is not supported");
							reply.Done(0xFD, DoneError, 0, 0);
							break;
					}
					Send(reply);
				}
			}
			catch (IOException) { }
			catch (SocketException) { }
			finally
			{
				if (m_Connection != null)
					m_Connection.Dispose();
				m_Client.Close();
			}
		}

		#region packets

		private byte[] ReadMessage(out byte type)
		{
			var message = new MemoryStream();
			var header = new byte[8];
			type = 0;
			while (true)
			{
				if (!ReadFully(header, 8))
					return null;
				type = header[0];
				int length = (header[2] << 8) | header[3];
				var body = new byte[length - 8];
				if (!ReadFully(body, body.Length))
					return null;
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0)
					return message.ToArray();
			}
		}

		private bool ReadFully(byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = m_Stream.Read(buffer, read, count - read);
				if (n <= 0)
					return false;
				read += n;
			}
			return true;
		}

		private void Send(TokenWriter reply)
		{
			byte[] data = reply.ToArray();
			int offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(PacketSize - 8, data.Length - offset);
				bool last = offset + length == data.Length;
				var packet = new byte[length + 8];
				packet[0] = PacketReply;
				packet[1] = (byte) (last ? 0x01 : 0x00);
				packet[2] = (byte) ((length + 8) >> 8);
				packet[3] = (byte) (length + 8);
				packet[6] = packetId++;
				Buffer.BlockCopy(data, offset, packet, 8, length);
				m_Stream.Write(packet, 0, packet.Length);
				offset += length;
			}
			while (offset < data.Length);
			m_Stream.Flush();
		}

		#endregion

		#region login

		private void PreLogin(TokenWriter reply)
		{
			// options: VERSION, ENCRYPTION (2 = not supported), INSTOPT (0 = the instance is this one), MARS (off)
			byte[][] values = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
			byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
			int offset = tokens.Length * 5 + 1;
			for (int i = 0; i < tokens.Length; i++)
			{
				reply.Byte(tokens[i]);
				reply.Byte((byte) (offset >> 8)); reply.Byte((byte) offset);
				reply.Byte((byte) (values[i].Length >> 8)); reply.Byte((byte) values[i].Length);
				offset += values[i].Length;
			}
			reply.Byte(0xFF);
			foreach (byte[] value in values)
				reply.Bytes(value);
		}

		private static string LoginString(byte[] login, int at)
		{
			int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2);
			return Encoding.Unicode.GetString(login, offset, length * 2);
		}

		private bool Login(byte[] login, TokenWriter reply)
		{
			string user = LoginString(login, 40);
			int offset = BitConverter.ToUInt16(login, 44), length = BitConverter.ToUInt16(login, 46);
			var password = new byte[length * 2];
			for (int i = 0; i < password.Length; i++)
			{
				int b = login[offset + i] ^ 0xA5;
				password[i] = (byte) (((b << 4) | (b >> 4)) & 0xFF);
			}
			m_Database = LoginString(login, 68);
			if (m_Database.Length == 0)
				m_Database = m_Settings.Database;

			// With a user set in the settings, the client's user name and password are ignored and
			// every login goes to PostgreSQL as that user. The login then fails only when
			// PostgreSQL refuses it.
			m_User = m_Settings.User ?? user;
			m_Password = m_Settings.User != null ? m_Settings.Password : Encoding.Unicode.GetString(password);
			try
			{
				Connect(m_Database);
			}
			catch (Exception e) when (e is NpgsqlException || e is IOException || e is SocketException)
			{
				reply.Error(18456, 14, "Login failed for user '" + user + "'. " + e.Message);
				reply.Done(0xFD, DoneError, 0, 0);
				return false;
			}

			reply.EnvChange(1, m_Database, "master");
			reply.Byte(0xE3);	// ENVCHANGE: the collation
			reply.UShort(8);
			reply.Byte(7);
			reply.Byte(5);
			reply.Bytes(s_Collation);
			reply.Byte(0);
			reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());

			const string program = "TdsServer";
			reply.Byte(0xAD);	// LOGINACK
			reply.UShort((ushort) (1 + 4 + 1 + program.Length * 2 + 4));
			reply.Byte(1);
			reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			reply.BVarChar(program);
			reply.Bytes(new byte[] { 15, 0, 0, 0 });
			reply.Done(0xFD, 0, 0, 0);
			return true;
		}

		/// <summary>Opens the PostgreSQL database of that name (in lower case), with SQL Server's system objects.</summary>
		private void Connect(string database)
		{
			string[] server = m_Settings.Postgres.Split(':');
			var builder = new NpgsqlConnectionStringBuilder
			{
				Host = server[0],
				Port = server.Length > 1 ? int.Parse(server[1]) : 5432,
				Username = m_User,
				Password = m_Password,
				Database = database.ToLowerInvariant(),
				SearchPath = "public,sys",
				Pooling = false,
			};
			var connection = new NpgsqlConnection(builder.ConnectionString);
			try
			{
				connection.Open();
				try
				{
					SystemObjects.Install(connection);
				}
				catch (PostgresException e) when (e.SqlState != "42501")
				{
					SystemObjects.Install(connection);	// another session put them there at the same time
				}
				catch (PostgresException)
				{
					// a database the user may not create in (such as postgres) goes without them
				}
			}
			catch
			{
				connection.Dispose();
				throw;
			}
			if (m_Connection != null)
				m_Connection.Dispose();
			m_Connection = connection;
			m_Database = database;
		}

		#endregion

		#region requests

		private static int SkipAllHeaders(byte[] message)
		{
			return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
		}

		private void Batch(byte[] message, TokenWriter reply)
		{
			int start = SkipAllHeaders(message);
			string text = Encoding.Unicode.GetString(message, start, message.Length - start);
			// USE is handled only when it is the whole batch. Inside a larger batch it goes to the
			// translator with the rest, while SQL Server switches database there too.
			Match use = Regex.Match(text, @"^\s*use\s+\[?([^\];]+?)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
			if (use.Success)
			{
				string old = m_Database;
				try
				{
					Connect(use.Groups[1].Value);
					reply.EnvChange(1, m_Database, old);
					reply.Done(0xFD, 0, 0, 0);
				}
				catch (NpgsqlException e)
				{
					reply.Error(911, 16, e.Message);
					reply.Done(0xFD, DoneError, 0, 0);
				}
				return;
			}
			Execute(text, new List<NpgsqlParameter>(), reply, false);
		}

		private void Rpc(byte[] message, TokenWriter reply)
		{
			var reader = new ParameterReader(message, SkipAllHeaders(message));
			string procedure;
			ushort nameLength = reader.UShort();
			if (nameLength == 0xFFFF)
			{
				ushort id = reader.UShort();
				// Of the procedures SQL Server runs by number, such as sp_prepare and sp_execute,
				// only sp_executesql runs here; the others get error 2812.
				procedure = id == 10 ? "sp_executesql" : "#" + id;
			}
			else
				procedure = reader.Chars(nameLength);
			reader.UShort();	// option flags

			var parameters = new List<KeyValuePair<string, object>>();
			try
			{
				// Only the first request is read: the loop stops at the separator before a batched
				// RPC, while SQL Server would run each one.
				while (!reader.End && reader.Peek() != 0x80 && reader.Peek() != 0xFF)
				{
					string name = reader.Chars(reader.Byte());
					reader.Byte();	// status
					parameters.Add(new KeyValuePair<string, object>(name, reader.Value()));
				}
			}
			catch (NotSupportedException e)
			{
				reply.Error(8016, 16, e.Message);
				reply.Done(0xFE, DoneError, 0, 0);
				return;
			}

			var values = new List<NpgsqlParameter>();
			string text;
			if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				text = parameters.Count > 0 ? parameters[0].Value as string : null;
				// The parameter declarations in the second argument are skipped; each value's type
				// comes from how it was sent.
				for (int i = 2; i < parameters.Count; i++)
					values.Add(Parameter(parameters[i].Key, parameters[i].Value));
			}
			else if (procedure.StartsWith("#"))
			{
				text = null;
			}
			else
			{
				var arguments = new StringBuilder();
				for (int i = 0; i < parameters.Count; i++)
				{
					string name = parameters[i].Key.Length > 0 ? parameters[i].Key.TrimStart('@') : "p" + i;
					values.Add(Parameter(name, parameters[i].Value));
					arguments.Append(i == 0 ? "" : ", ").Append('@').Append(name);
				}
				text = "EXEC " + procedure + " " + arguments;
			}

			if (text == null)
			{
				reply.Error(2812, 16, "Could not find stored procedure '" + procedure + "'.");
				reply.Done(0xFE, DoneError, 0, 0);
				return;
			}
			Execute(text, values, reply, true);
		}

		private static NpgsqlParameter Parameter(string name, object value)
		{
			var parameter = new NpgsqlParameter(name.TrimStart('@'), value ?? DBNull.Value);
			if (value is string)
				parameter.NpgsqlDbType = NpgsqlDbType.Unknown;	// SQL Server converts a string to the type its place wants
			return parameter;
		}

		/// <summary>
		/// Runs one batch and writes its result sets and counts; inside an RPC the statements end in DONEINPROC,
		/// then the return status and DONEPROC.
		/// </summary>
		private void Execute(string text, List<NpgsqlParameter> parameters, TokenWriter reply, bool rpc)
		{
			byte done = rpc ? (byte) 0xFF : (byte) 0xFD;
			try
			{
				string translated = TSqlTranslator.Translate(text, (schema, name) => SystemObjects.Procedure(m_Connection, schema, name));
				if (m_Settings.Trace)
					Console.Error.WriteLine("tds: " + translated.Replace("\n", " "));
				if (translated.Trim().Length == 0)
				{
					reply.Done(done, 0, 0, 0);
				}
				else
				{
					using (var command = new NpgsqlCommand(translated, m_Connection))
					{
						foreach (NpgsqlParameter parameter in parameters)
							if (translated.IndexOf("@" + parameter.ParameterName, StringComparison.OrdinalIgnoreCase) >= 0)
								command.Parameters.Add(parameter);
						using (NpgsqlDataReader reader = command.ExecuteReader())
						{
							do
							{
								if (reader.FieldCount > 0)
									WriteResultSet(reader, reply, done);
							}
							while (reader.NextResult());
							reader.Close();
							bool counted = false;
							foreach (NpgsqlStatement statement in reader.Statements)
								counted |= statement.StatementType == StatementType.Insert || statement.StatementType == StatementType.Update
									|| statement.StatementType == StatementType.Delete;
							// One DONE carries the sum of affected rows over all statements, and
							// counts are sent even after SET NOCOUNT ON. SQL Server sends a DONE
							// per statement and omits counts under NOCOUNT.
							reply.Done(done, counted ? DoneCount : (ushort) 0, 0, counted ? reader.RecordsAffected : 0);
						}
					}
				}
				if (rpc)
				{
					reply.Byte(0x79);	// RETURNSTATUS
					// The return status is always 0 and output parameters are not returned, unlike
					// a procedure run on SQL Server.
					reply.Int(0);
					reply.Done(0xFE, 0, 0, 0);
				}
			}
			catch (PostgresException e)
			{
				if (m_Settings.Trace)
					Console.Error.WriteLine("tds: error " + e.SqlState + ": " + e.MessageText);
				reply.Error(ErrorNumber(e.SqlState), 16, e.MessageText);
				reply.Done(rpc ? (byte) 0xFE : (byte) 0xFD, DoneError, 0, 0);
			}
			catch (Exception e)	// a statement that can't be translated, or a value that can't be sent
			{
				if (m_Settings.Trace)
					Console.Error.WriteLine("tds: error " + e);
				reply.Error(50000, 16, e.Message);
				reply.Done(rpc ? (byte) 0xFE : (byte) 0xFD, DoneError, 0, 0);
			}
		}

		/// <summary>SQL Server's numbers for the errors a caller may tell apart.</summary>
		private static int ErrorNumber(string sqlState)
		{
			switch (sqlState)
			{
				case "23505": return 2627;	// unique key
				case "23503": return 547;	// foreign key
				case "42P01": return 208;	// no such table
				case "42703": return 207;	// no such column
				case "42P07": return 2714;	// already there
				case "3D000": return 911;	// no such database
				default: return 50000;
			}
		}

		#endregion

		#region results

		private enum Column { Int, BigInt, SmallInt, Bit, Float, Real, DateTime, Guid, Binary, Text }

		private static Column ColumnOf(Type type)
		{
			if (type == typeof(int)) return Column.Int;
			if (type == typeof(long)) return Column.BigInt;
			if (type == typeof(short)) return Column.SmallInt;
			if (type == typeof(bool)) return Column.Bit;
			// decimal is sent as an 8-byte float, so precision beyond a double's is lost; SQL
			// Server sends DECIMAL/NUMERIC.
			if (type == typeof(double) || type == typeof(decimal)) return Column.Float;
			if (type == typeof(float)) return Column.Real;
			if (type == typeof(DateTime)) return Column.DateTime;
			if (type == typeof(Guid)) return Column.Guid;
			if (type == typeof(byte[])) return Column.Binary;
			return Column.Text;
		}

		private void WriteResultSet(NpgsqlDataReader reader, TokenWriter reply, byte done)
		{
			var columns = new Column[reader.FieldCount];
			reply.Byte(0x81);	// COLMETADATA
			reply.UShort((ushort) columns.Length);
			for (int i = 0; i < columns.Length; i++)
			{
				columns[i] = ColumnOf(reader.GetFieldType(i));
				reply.Int(0);		// user type
				// Every column is flagged nullable and updatable, whatever PostgreSQL says about
				// it.
				reply.UShort(0x0001 | 0x0008);	// nullable, updatable
				switch (columns[i])
				{
					case Column.Int: reply.Byte(0x26); reply.Byte(4); break;
					case Column.BigInt: reply.Byte(0x26); reply.Byte(8); break;
					case Column.SmallInt: reply.Byte(0x26); reply.Byte(2); break;
					case Column.Bit: reply.Byte(0x68); reply.Byte(1); break;
					case Column.Float: reply.Byte(0x6D); reply.Byte(8); break;
					case Column.Real: reply.Byte(0x6D); reply.Byte(4); break;
					case Column.DateTime: reply.Byte(0x6F); reply.Byte(8); break;
					case Column.Guid: reply.Byte(0x24); reply.Byte(16); break;
					case Column.Binary: reply.Byte(0xA5); reply.UShort(0xFFFF); break;
					// Any other type, char and varchar included, goes as nvarchar(max) with the
					// fixed collation, without its declared length.
					default: reply.Byte(0xE7); reply.UShort(0xFFFF); reply.Bytes(s_Collation); break;
				}
				reply.BVarChar(reader.GetName(i) == "?column?" ? "" : reader.GetName(i));
			}

			long rows = 0;
			while (reader.Read())
			{
				rows++;
				reply.Byte(0xD1);	// ROW
				for (int i = 0; i < columns.Length; i++)
				{
					object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
					switch (columns[i])
					{
						case Column.Int: Fixed(reply, value, v => BitConverter.GetBytes((int) v)); break;
						case Column.BigInt: Fixed(reply, value, v => BitConverter.GetBytes((long) v)); break;
						case Column.SmallInt: Fixed(reply, value, v => BitConverter.GetBytes((short) v)); break;
						case Column.Bit: Fixed(reply, value, v => new[] { (byte) ((bool) v ? 1 : 0) }); break;
						case Column.Float: Fixed(reply, value, v => BitConverter.GetBytes(Convert.ToDouble(v))); break;
						case Column.Real: Fixed(reply, value, v => BitConverter.GetBytes((float) v)); break;
						case Column.DateTime: Fixed(reply, value, v => DateTimeBytes((DateTime) v)); break;
						case Column.Guid: Fixed(reply, value, v => ((Guid) v).ToByteArray()); break;
						case Column.Binary: reply.Plp(value as byte[]); break;
						default: reply.Plp(value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))); break;
					}
				}
			}
			reply.Done(done, (DoneMore | DoneCount), 0xC1, rows);
		}

		private static void Fixed(TokenWriter reply, object value, Func<object, byte[]> bytes)
		{
			if (value == null)
			{
				reply.Byte(0);
				return;
			}
			byte[] data = bytes(value);
			reply.Byte((byte) data.Length);
			reply.Bytes(data);
		}

		internal static byte[] DateTimeBytes(DateTime value)
		{
			int days = (value.Date - s_BaseDate).Days;
			long ticks = (long) Math.Round(value.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
			if (ticks >= 300L * 86400)
			{
				days++;
				ticks = 0;
			}
			var data = new byte[8];
			BitConverter.GetBytes(days).CopyTo(data, 0);
			BitConverter.GetBytes((uint) ticks).CopyTo(data, 4);
			return data;
		}

		internal static DateTime DateTimeOf(byte[] data, int offset)
		{
			int days = BitConverter.ToInt32(data, offset);
			uint ticks = BitConverter.ToUInt32(data, offset + 4);
			return s_BaseDate.AddDays(days).AddTicks((long) Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
		}

		#endregion
	}
}
