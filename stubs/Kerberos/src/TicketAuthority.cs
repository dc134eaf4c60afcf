// Stands in for a Kerberos ticket service and the service's key: tickets are "<name>\n<valid from>\n<valid to>\n<signature>"
// (UTF-8, times in UTC), signed with HMAC-SHA256 under a key made at first use in kerberos-stub.key beside this assembly.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KerberosStub
{
	public static class TicketAuthority
	{
		private static readonly Lazy<byte[]> key = new Lazy<byte[]>(LoadKey);

		/// <summary>A ticket for the name, valid from now for the lifetime.</summary>
		public static byte[] Issue(string name, TimeSpan lifetime)
		{
			var now = DateTime.UtcNow;
			string text = name + "\n" + now.ToString("O") + "\n" + now.Add(lifetime).ToString("O");
			return Encoding.UTF8.GetBytes(text + "\n" + Sign(text));
		}

		/// <summary>The ticket's name and validity; true only when its signature is this key's and now is within its validity.</summary>
		public static bool Check(byte[] ticket, out string name, out DateTime validFrom, out DateTime validTo)
		{
			name = null;
			validFrom = validTo = DateTime.MinValue;
			string[] parts;
			try
			{
				parts = Encoding.UTF8.GetString(ticket).Split('\n');
			}
			catch (ArgumentException)
			{
				return false;
			}
			if (parts.Length != 4)
				return false;
			name = parts[0];
			string expected = Sign(parts[0] + "\n" + parts[1] + "\n" + parts[2]);
			int difference = expected.Length ^ parts[3].Length;
			for (int index = 0; index < expected.Length && index < parts[3].Length; index++)
				difference |= expected[index] ^ parts[3][index];
			if (difference != 0
				|| !DateTime.TryParse(parts[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out validFrom)
				|| !DateTime.TryParse(parts[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out validTo))
				return false;
			var now = DateTime.UtcNow;
			return validFrom <= now && now < validTo;
		}

		private static string Sign(string text)
		{
			using (var hmac = new HMACSHA256(key.Value))
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}

		private static byte[] LoadKey()
		{
			string file = Path.Combine(Path.GetDirectoryName(typeof(TicketAuthority).Assembly.Location), "kerberos-stub.key");
			if (!File.Exists(file))
			{
				var made = new byte[32];
				using (var random = RandomNumberGenerator.Create())
					random.GetBytes(made);
				string temporary = file + "." + Guid.NewGuid().ToString("N");
				File.WriteAllBytes(temporary, made);
				try
				{
					File.Move(temporary, file);
				}
				catch (IOException)
				{
					File.Delete(temporary);
				}
			}
			return File.ReadAllBytes(file);
		}
	}
}
