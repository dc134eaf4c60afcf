// Stands in for the simple bind under System.DirectoryServices' LdapConnection and PrincipalContext: a real LDAP v3 simple
// bind, made here on one TCP connection with the BER of the few messages it needs (RFC 4511): the root DSE read for a name
// without "=", which then binds as uid=<name>,<the directory's first naming context>; the BindRequest; the UnbindRequest.
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace System.DirectoryServices
{
	internal static class DirectoryBind
	{
		/// <summary>Binds as the user on "host[:port]" (port 389 by default); a refused bind throws LdapException with the LDAP result code.</summary>
		internal static void Bind(string server, string userName, string password)
		{
			if (string.IsNullOrEmpty(server))
				throw new LdapException(81, "The LDAP server is unavailable.");

			int colon = server.LastIndexOf(':');
			try
			{
				using (var client = new TcpClient(colon < 0 ? server : server.Substring(0, colon), colon < 0 ? 389 : int.Parse(server.Substring(colon + 1))))
				{
					var stream = client.GetStream();
					string dn = userName ?? "";
					if (dn.Length > 0 && dn.IndexOf('=') < 0)
						dn = "uid=" + Escape(dn) + "," + FirstNamingContext(stream);

					Send(stream, 2, Tlv(0x60, Integer(0x02, 3), Text(0x04, dn), Text(0x80, password ?? "")));
					int tag;
					byte[] response;
					do
						response = Receive(stream, out tag);
					while (tag != 0x61);
					string message;
					int code = Result(response, out message);
					Send(stream, 3, new byte[] { 0x42, 0x00 });
					if (code != 0)
						throw new LdapException(code, message);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException)
			{
				throw new LdapException(91, "Cannot connect to the LDAP server: " + ex.Message);
			}
		}

		/// <summary>The first value of the root DSE's namingContexts, read up to the search's end.</summary>
		private static string FirstNamingContext(Stream stream)
		{
			// Base object "", scope base, never dereference, no limits, types and values, (objectClass=*), namingContexts.
			Send(stream, 1, Tlv(0x63, Text(0x04, ""), Integer(0x0A, 0), Integer(0x0A, 0), Integer(0x02, 0), Integer(0x02, 0),
				new byte[] { 0x01, 0x01, 0x00 }, Text(0x87, "objectClass"), Tlv(0x30, Text(0x04, "namingContexts"))));
			string context = null;
			while (true)
			{
				int tag;
				byte[] response = Receive(stream, out tag);
				if (tag == 0x64 && context == null)
				{
					// SearchResultEntry: objectName, then attributes, each a sequence of type and a set of values.
					var entry = new MemoryStream(response);
					Read(entry, out tag);
					var attributes = new MemoryStream(Read(entry, out tag));
					if (attributes.Length == 0)
						continue;
					var attribute = new MemoryStream(Read(attributes, out tag));
					Read(attribute, out tag);
					var values = new MemoryStream(Read(attribute, out tag));
					if (values.Length > 0)
						context = Encoding.UTF8.GetString(Read(values, out tag));
				}
				else if (tag == 0x65)
				{
					string message;
					int code = Result(response, out message);
					if (code != 0)
						throw new LdapException(code, message);
					return context;
				}
			}
		}

		/// <summary>An LDAPResult's resultCode, with its diagnosticMessage.</summary>
		private static int Result(byte[] result, out string message)
		{
			var fields = new MemoryStream(result);
			int tag;
			int code = Read(fields, out tag).Aggregate(0, (value, b) => value << 8 | b);
			Read(fields, out tag);
			message = Encoding.UTF8.GetString(Read(fields, out tag));
			return code;
		}

		/// <summary>Writes an LDAPMessage: its id and the operation.</summary>
		private static void Send(Stream stream, int messageId, byte[] operation)
		{
			byte[] message = Tlv(0x30, Integer(0x02, messageId), operation);
			stream.Write(message, 0, message.Length);
		}

		/// <summary>Reads an LDAPMessage and gives its operation's contents and tag.</summary>
		private static byte[] Receive(Stream stream, out int tag)
		{
			var message = new MemoryStream(Read(stream, out tag));
			Read(message, out tag);
			return Read(message, out tag);
		}

		/// <summary>Reads one BER element (a one-byte tag, a definite length) and gives its contents.</summary>
		private static byte[] Read(Stream stream, out int tag)
		{
			tag = ReadByte(stream);
			int length = ReadByte(stream);
			if (length > 0x7F)
			{
				int count = length & 0x7F;
				for (length = 0; count > 0; count--)
					length = length << 8 | ReadByte(stream);
			}
			var contents = new byte[length];
			for (int offset = 0, read; offset < length; offset += read)
				if ((read = stream.Read(contents, offset, length - offset)) <= 0)
					throw new EndOfStreamException("The LDAP server closed the connection.");
			return contents;
		}

		private static int ReadByte(Stream stream)
		{
			int value = stream.ReadByte();
			if (value < 0)
				throw new EndOfStreamException("The LDAP server closed the connection.");
			return value;
		}

		/// <summary>A BER element of the tag around the parts, with a definite length.</summary>
		private static byte[] Tlv(int tag, params byte[][] parts)
		{
			byte[] contents = parts.SelectMany(part => part).ToArray();
			var length = new byte[] { (byte)contents.Length }.AsEnumerable();
			if (contents.Length > 0x7F)
			{
				byte[] bytes = BitConverter.GetBytes(contents.Length).Reverse().SkipWhile(b => b == 0).ToArray();
				length = new[] { (byte)(0x80 | bytes.Length) }.Concat(bytes);
			}
			return new[] { (byte)tag }.Concat(length).Concat(contents).ToArray();
		}

		/// <summary>A non-negative INTEGER or ENUMERATED in the fewest bytes.</summary>
		private static byte[] Integer(int tag, int value)
		{
			byte[] bytes = BitConverter.GetBytes(value).Reverse().SkipWhile(b => b == 0).ToArray();
			return Tlv(tag, bytes.Length == 0 || bytes[0] > 0x7F ? new byte[] { 0 }.Concat(bytes).ToArray() : bytes);
		}

		/// <summary>An OCTET STRING (or a primitive context tag) holding the text in UTF-8.</summary>
		private static byte[] Text(int tag, string value)
		{
			return Tlv(tag, Encoding.UTF8.GetBytes(value));
		}

		/// <summary>An attribute value as RFC 4514 writes it in a DN.</summary>
		private static string Escape(string value)
		{
			var text = new System.Text.StringBuilder();
			for (int index = 0; index < value.Length; index++)
			{
				char c = value[index];
				if (",+\"\\<>;".IndexOf(c) >= 0 || (index == 0 && (c == '#' || c == ' ')) || (index == value.Length - 1 && c == ' '))
					text.Append('\\');
				text.Append(c);
			}
			return text.ToString();
		}
	}
}
