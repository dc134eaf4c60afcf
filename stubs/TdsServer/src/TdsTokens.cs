// Stands in for SQL Server's encoding of the TDS data stream: the tokens it writes (TokenWriter) and the typed
// parameter values of an RPC request it reads (ParameterReader).
using System;
using System.IO;
using System.Text;

namespace TdsServer
{
	public class TokenWriter
	{
		private readonly MemoryStream m_Data = new MemoryStream();

		public byte[] ToArray() { return m_Data.ToArray(); }
		public void Byte(byte value) { m_Data.WriteByte(value); }
		public void Bytes(byte[] value) { m_Data.Write(value, 0, value.Length); }
		public void UShort(ushort value) { Bytes(BitConverter.GetBytes(value)); }
		public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }

		public void BVarChar(string value)
		{
			Byte((byte) value.Length);
			Bytes(Encoding.Unicode.GetBytes(value));
		}

		public void USVarChar(string value)
		{
			UShort((ushort) value.Length);
			Bytes(Encoding.Unicode.GetBytes(value));
		}

		/// <summary>A partially length-prefixed value (the max types): its length, one chunk, the terminator.</summary>
		public void Plp(byte[] value)
		{
			if (value == null)
			{
				Bytes(BitConverter.GetBytes(ulong.MaxValue));
				return;
			}
			Bytes(BitConverter.GetBytes((ulong) value.Length));
			if (value.Length > 0)
			{
				Int(value.Length);
				Bytes(value);
			}
			Int(0);
		}

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			Byte(0xE3);
			UShort((ushort) (3 + (newValue.Length + oldValue.Length) * 2));
			Byte(type);
			BVarChar(newValue);
			BVarChar(oldValue);
		}

		public void Error(int number, byte severity, string message)
		{
			// A real SQL Server puts its own instance name in this token; this stub always names
			// itself TdsServer, sends an empty procedure name and fixes the state and the line at
			// 1.
			const string server = "TdsServer";
			Byte(0xAA);
			UShort((ushort) (4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
			Int(number);
			Byte(1);	// state
			Byte(severity);
			USVarChar(message);
			BVarChar(server);
			BVarChar("");
			Int(1);		// line
		}

		/// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
		public void Done(byte token, ushort status, ushort command, long rows)
		{
			Byte(token);
			UShort(status);
			UShort(command);
			Bytes(BitConverter.GetBytes(rows));
		}
	}

	public class ParameterReader
	{
		private readonly byte[] m_Data;
		private int m_Offset;

		public ParameterReader(byte[] data, int offset)
		{
			m_Data = data;
			m_Offset = offset;
		}

		public bool End { get { return m_Offset >= m_Data.Length; } }
		public byte Peek() { return m_Data[m_Offset]; }
		public byte Byte() { return m_Data[m_Offset++]; }

		public ushort UShort()
		{
			m_Offset += 2;
			return BitConverter.ToUInt16(m_Data, m_Offset - 2);
		}

		public int Int()
		{
			m_Offset += 4;
			return BitConverter.ToInt32(m_Data, m_Offset - 4);
		}

		public string Chars(int count)
		{
			m_Offset += count * 2;
			return Encoding.Unicode.GetString(m_Data, m_Offset - count * 2, count * 2);
		}

		private byte[] Take(int count)
		{
			var value = new byte[count];
			Buffer.BlockCopy(m_Data, m_Offset, value, 0, count);
			m_Offset += count;
			return value;
		}

		private byte[] Plp()
		{
			ulong length = BitConverter.ToUInt64(m_Data, m_Offset);
			m_Offset += 8;
			if (length == ulong.MaxValue)
				return null;
			var value = new MemoryStream();
			int chunk;
			while ((chunk = Int()) > 0)
				value.Write(Take(chunk), 0, chunk);
			return value.ToArray();
		}

		/// <summary>Reads one TYPE_INFO and the value after it; null for NULL.</summary>
		public object Value()
		{
			byte type = Byte();
			switch (type)
			{
				case 0x1F: return null;
				case 0x30: return (int) Byte();
				case 0x32: return Byte() != 0;
				case 0x34: return (int) BitConverter.ToInt16(Take(2), 0);
				case 0x38: return Int();
				case 0x7F: return BitConverter.ToInt64(Take(8), 0);
				case 0x3B: return BitConverter.ToSingle(Take(4), 0);
				case 0x3E: return BitConverter.ToDouble(Take(8), 0);
				case 0x3D: return TdsSession.DateTimeOf(Take(8), 0);

				case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
				{
					Byte();
					int length = Byte();
					if (length == 0)
						return null;
					byte[] data = Take(length);
					switch (type)
					{
						case 0x24: return new Guid(data);
						case 0x68: return data[0] != 0;
						case 0x6D: return length == 4 ? (double) BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
						case 0x6E: return (length == 4 ? BitConverter.ToInt32(data, 0) : ((long) BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4)) / 10000m;
						case 0x6F: return length == 8 ? TdsSession.DateTimeOf(data, 0)
							: new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
						default:
							return length == 1 ? (int) data[0] : length == 2 ? (int) BitConverter.ToInt16(data, 0)
								: length == 4 ? (object) BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
					}
				}

				case 0x6A: case 0x6C:
				{
					Byte(); Byte();
					int scale = Byte();
					int length = Byte();
					if (length == 0)
						return null;
					bool positive = Byte() == 1;
					byte[] magnitude = Take(length - 1);
					var bits = new int[3];
					// Only the low 12 bytes of the magnitude fit a .NET decimal, so the high bytes
					// of a 16-byte magnitude are dropped here, while SQL Server keeps values of
					// precision up to 38.
					for (int i = 0; i < 3 && i * 4 < magnitude.Length; i++)
						bits[i] = BitConverter.ToInt32(magnitude, i * 4);
					return new decimal(bits[0], bits[1], bits[2], !positive, (byte) scale);
				}

				case 0x28: case 0x29: case 0x2A: case 0x2B:
				{
					int scale = type == 0x28 ? 0 : Byte();
					int length = Byte();
					if (length == 0)
						return null;
					byte[] data = Take(length);
					int timeLength = type == 0x28 ? 0 : scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
					long time = 0;
					for (int i = timeLength - 1; i >= 0; i--)
						time = (time << 8) | data[i];
					for (int i = scale; i < 7; i++)
						time *= 10;
					var date = new DateTime(1, 1, 1).AddDays(data[timeLength] | (data[timeLength + 1] << 8) | (data[timeLength + 2] << 16));
					if (type == 0x28) return date;
					if (type == 0x29) return new TimeSpan(time);
					if (type == 0x2A) return date.AddTicks(time);
					var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(data, timeLength + 3));
					return new DateTimeOffset(date.AddTicks(time), TimeSpan.Zero).ToOffset(offset);
				}

				case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
				{
					ushort maxLength = UShort();
					bool text = type != 0xA5 && type != 0xAD;
					if (text)
						Take(5);	// collation
					byte[] data;
					if (maxLength == 0xFFFF)
						data = Plp();
					else
					{
						ushort length = UShort();
						data = length == 0xFFFF ? null : Take(length);
					}
					if (data == null)
						return null;
					if (!text)
						return data;
					// Non-Unicode text is decoded with Encoding.Default and the collation skipped
					// above is never used, whereas SQL Server converts such text by the code page
					// of its collation.
					return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Default.GetString(data);
				}

				case 0x22: case 0x23: case 0x63:
				{
					Int();
					if (type != 0x22)
						Take(5);
					int length = Int();
					if (length == -1)
						return null;
					byte[] data = Take(length);
					return type == 0x63 ? Encoding.Unicode.GetString(data) : type == 0x23 ? Encoding.Default.GetString(data) : data;
				}

				case 0xF1:
				{
					if (Byte() != 0)
						throw new NotSupportedException("typed xml parameters are not supported");
					byte[] data = Plp();
					return data == null ? null : Encoding.Unicode.GetString(data);
				}

				default:
					// Any type byte not handled above throws, so parameter types such as
					// sql_variant, which SQL Server accepts in an RPC request, are refused here.
					throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported");
			}
		}
	}
}
