/*
 * Encodes and decodes pieces of DNS wire format: a 12-byte message header whose flags and counts
 * are read and written in place through bit masks, domain names as length-prefixed ASCII labels
 * (following compression pointers on read), and typed record data for A, NS, SOA and SRV records.
 * Each reader takes a buffer and a ref offset and moves that offset past what it consumed, so
 * calls must follow the wire order of the fields. Record classes parse their data in the
 * constructor from the DnsResourceRecord passed to the base class. They throw
 * InvalidOperationException when the data length fails the type's check.
 */
using System;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Belnolia.Client {
	internal class DnsHeader {
		public DnsHeader(ushort id, DnsOpcode opCode)
			: this(id, opCode, true) {
		}
		/// <summary>
		/// Holds the header exactly as it appears on the wire, so ToBuffer is a plain copy. Bytes
		/// 0-1 are the id, byte 2 holds the flags, and bytes 4-11 hold four big-endian counts.
		/// </summary>
		private byte[] m_Header = new byte[12];

		public DnsHeader(ushort id, DnsOpcode opCode, bool recursive) {
			// The id is stored big-endian, so 0x1234 is written as 0x12 then 0x34.
			m_Header[0] = (byte) (id >> 8 & 255);
			m_Header[1] = (byte) (id & 255);
			// The opcode takes bits 3-6 of byte 2, below the QR bit.
			m_Header[2] &= 135;
			// The opcode is shifted into bits 3-6; for example, opcode 2 becomes 16, which
			// IsStatus then reports.
			m_Header[2] |= (byte) ((byte) (ushort) opCode << 3);
			IsRecursive = recursive;
		}

		/// <summary>
		/// Copies the 12 header bytes and advances offset so the caller can keep reading the next
		/// section from the same buffer.
		/// </summary>
		public DnsHeader(byte[] buffer, ref int offset) {
			Buffer.BlockCopy(buffer, offset, m_Header, 0, 12);
			offset += 12;
		}

		/// <summary>
		/// IsRequest and IsResponse are opposite views of the same bit 128 of byte 2, so setting
		/// either one changes the other.
		/// </summary>
		public bool IsRequest {
			get {
				return (m_Header[2] & 128) == 0;
			}
			set {
				if (value)
					m_Header[2] &= 127;
				else
					m_Header[2] |= 128;
			}
		}

		public bool IsResponse {
			get {
				return (m_Header[2] & 128) != 0;
			}
			set {
				if (value)
					m_Header[2] |= 128;
				else
					m_Header[2] &= 127;
			}
		}

		/// <summary>
		/// Mask 120 isolates the four opcode bits; the values 0, 8 and 16 are opcodes 0, 1 and 2
		/// after the shift by 3.
		/// </summary>
		public bool IsStandard {
			get {
				return (byte) (m_Header[2] & 120) == 0;
			}
		}

		public bool IsInverted {
			get {
				return (byte) (m_Header[2] & 120) == 8;
			}
		}

		public bool IsStatus {
			get {
				return (byte) (m_Header[2] & 120) == 16;
			}
		}

		public bool IsAuthoritativeAnswer {
			get {
				return (m_Header[2] & 4) != 0;
			}
		}

		public bool IsMessageTruncated {
			get {
				return (m_Header[2] & 2) != 0;
			}
		}

		public bool IsRecursive {
			get {
				return (m_Header[2] & 1) != 0;
			}
			set {
				if (value)
					m_Header[2] |= 1;
				else
					m_Header[2] &= 254;
			}
		}

		/// <summary>
		/// Each count is a 16-bit big-endian pair, and the setter keeps only the low 16 bits; for
		/// example, 70000 is stored as 4464.
		/// </summary>
		public int RequestCount {
			get {
				return m_Header[4] << 8 | m_Header[5];
			}
			set {
				m_Header[4] = (byte) (value >> 8 & 255);
				m_Header[5] = (byte) (value & 255);
			}
		}

		public int ResponseCount {
			get {
				return m_Header[6] << 8 | m_Header[7];
			}
			set {
				m_Header[6] = (byte) (value >> 8 & 255);
				m_Header[7] = (byte) (value & 255);
			}
		}

		public int NSCount {
			get {
				return m_Header[8] << 8 | m_Header[9];
			}
			set {
				m_Header[8] = (byte) (value >> 8 & 255);
				m_Header[9] = (byte) (value & 255);
			}
		}

		public int AdditionalCount {
			get {
				return m_Header[10] << 8 | m_Header[11];
			}
			set {
				m_Header[10] = (byte) (value >> 8 & 255);
				m_Header[11] = (byte) (value & 255);
			}
		}

		internal void ToBuffer(byte[] buffer, ref int offset) {
			Buffer.BlockCopy(m_Header, 0, buffer, offset, 12);
			offset += 12;
		}
	}

	internal class DnsName {
		private string[] m_NameParts;

		/// <summary>
		/// Stripping all trailing dots makes "example.com." and "example.com" give the same labels.
		/// </summary>
		public DnsName(string name) {
			// The root name "." (or "") has no labels and is written as the single zero byte.
			string trimmed = name.TrimEnd('.');
			m_NameParts = trimmed.Length == 0 ? new string[0] : trimmed.Split('.');
		}

		public DnsName(byte[] buffer, ref int offset) {
			ArrayList parts = new ArrayList();
			offset = LoadNameParts(buffer, offset, parts);
			m_NameParts = (string[]) parts.ToArray(typeof(string));
		}

		private int LoadNameParts(byte[] buffer, int offset, ArrayList list) {
			int limit = offset;
			int end = -1;
			byte length;
			while ((length = buffer[offset++]) != 0) {
				// A length byte with either of the top two bits set is taken as a pointer: its low
				// 6 bits plus the next byte form the target, so 0xC0 0x0C jumps to offset 12.
				if ((length & 192) != 0) {
					int pointer = (length & 63) << 8 | buffer[offset++];
					// Each jump must land strictly before the previous starting point, so the walk
					// keeps moving backwards and cannot loop forever.
					if (pointer >= limit)
						throw new InvalidOperationException();
					// The resume point is recorded only at the first pointer, because the name
					// ends there in its original place.
					if (end < 0)
						end = offset;
					limit = pointer;
					offset = pointer;
					continue;
				}
				list.Add(Encoding.ASCII.GetString(buffer, offset, length));
				offset += length;
			}
			// Returns the offset just past the name where it sits, not the place where the pointer
			// chain ended.
			return end < 0 ? offset : end;
		}

		public override string ToString() {
			return string.Join(".", m_NameParts);
		}

		/// <summary>
		/// Writes each label as a count byte followed by its ASCII bytes, then a terminating zero,
		/// with no compression. Labels over 63 bytes are rejected because the count byte must keep
		/// its top two bits clear.
		/// </summary>
		internal void ToBuffer(byte[] buffer, ref int offset) {
			for (int i = 0; i < m_NameParts.Length; i++) {
				int count = Encoding.ASCII.GetByteCount(m_NameParts[i]);
				if (count > 63)
					throw new IndexOutOfRangeException();
				buffer[offset++] = (byte) count;
				offset += Encoding.ASCII.GetBytes(m_NameParts[i], 0, m_NameParts[i].Length, buffer, offset);
			}
			buffer[offset++] = 0;
		}
	}

	public class DnsA : DnsBase {
		private IPAddress m_Address;

		internal DnsA(DnsResourceRecord resource)
			: base(resource) {
			// An A record's data must be exactly the 4 bytes of an IPv4 address in network order.
			if (m_Resource.m_DataLength != 4)
				throw new InvalidOperationException();
			byte[] bytes = new byte[4];
			Buffer.BlockCopy(m_Resource.m_DataBuffer, m_Resource.m_DataOffset, bytes, 0, 4);
			m_Address = new IPAddress(bytes);
		}

		public IPAddress Address {
			get {
				return m_Address;
			}
		}
	}

	public class DnsNS : DnsBase {
		private DnsName m_ServiceName;

		internal DnsNS(DnsResourceRecord resource)
			: base(resource) {
			if (m_Resource.m_DataLength < 2)
				throw new InvalidOperationException();
			int offset = m_Resource.m_DataOffset;
			// The name is read from the shared message buffer, so pointers in it can refer to
			// names anywhere earlier in the message.
			m_ServiceName = new DnsName(m_Resource.m_DataBuffer, ref offset);
		}

		public string Server {
			get {
				return m_ServiceName.ToString();
			}
		}
	}

	public class DnsSOA : DnsBase {
		private DnsName m_ServiceName;
		private DnsName m_Responsible;
		private uint m_Serial;
		private uint m_Refresh;
		private uint m_Retry;
		private uint m_Expire;
		private uint m_Minimum;

		internal DnsSOA(DnsResourceRecord resource)
			: base(resource) {
			if (m_Resource.m_DataLength < 2)
				throw new InvalidOperationException();
			int offset = m_Resource.m_DataOffset;
			// The two names come first, then five 32-bit big-endian values in the fixed order
			// serial, refresh, retry, expire, minimum.
			m_ServiceName = new DnsName(m_Resource.m_DataBuffer, ref offset);
			m_Responsible = new DnsName(m_Resource.m_DataBuffer, ref offset);
			m_Serial = (uint) (m_Resource.m_DataBuffer[offset++] << 24 | m_Resource.m_DataBuffer[offset++] << 16 | m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
			m_Refresh = (uint) (m_Resource.m_DataBuffer[offset++] << 24 | m_Resource.m_DataBuffer[offset++] << 16 | m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
			m_Retry = (uint) (m_Resource.m_DataBuffer[offset++] << 24 | m_Resource.m_DataBuffer[offset++] << 16 | m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
			m_Expire = (uint) (m_Resource.m_DataBuffer[offset++] << 24 | m_Resource.m_DataBuffer[offset++] << 16 | m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
			m_Minimum = (uint) (m_Resource.m_DataBuffer[offset++] << 24 | m_Resource.m_DataBuffer[offset++] << 16 | m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
		}

		public string Server {
			get {
				return m_ServiceName.ToString();
			}
		}
	}

	public class DnsSRV : DnsBase {
		private DnsName m_ServiceName;
		private ushort m_Port;
		private ushort m_Weight;
		private ushort m_Priority;

		internal DnsSRV(DnsResourceRecord resource)
			: base(resource) {
			if (m_Resource.m_DataLength < 8)
				throw new InvalidOperationException();
			int offset = m_Resource.m_DataOffset;
			// Priority, weight and port are read as big-endian 16-bit values in wire order, before
			// the target name.
			m_Priority = (ushort) (m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
			m_Weight = (ushort) (m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
			m_Port = (ushort) (m_Resource.m_DataBuffer[offset++] << 8 | m_Resource.m_DataBuffer[offset++]);
			m_ServiceName = new DnsName(m_Resource.m_DataBuffer, ref offset);
		}

		public int Priority {
			get {
				return m_Priority;
			}
		}

		public int Weigth {
			get {
				return m_Weight;
			}
		}

		public int Port {
			get {
				return m_Port;
			}
		}

		public string Server {
			get {
				return m_ServiceName.ToString();
			}
		}
	}
}
