using System;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belnolia.Cryptography
{
	/// <summary>
	/// The sign-on's cryptography: an ephemeral RSA key pair whose public half is handed to the clients
	/// (transport encryption), a persistent key kept in a key file (storage encryption and token signing),
	/// and the password derivation that the client's login provider applies (PBKDF2 over the MD5 of the
	/// lower-cased salt text, 256 bytes, base64).
	/// </summary>
	public class EncryptionService
	{
		private const int EphemeralKeySize = 3072;
		private const int DerivedKeyLength = 256;

		private readonly RSACryptoServiceProvider m_Ephemeral;
		private readonly byte[] m_StorageKey = new byte[32];
		private readonly byte[] m_SigningKey = new byte[32];

		/// <summary>Built by the server as a domain object: the "keyFile" setting names the persistent key's file.</summary>
		public EncryptionService(NameValueCollection settings) : this(settings?["keyFile"])
		{
		}

		/// <summary>
		/// Reads the persistent key from keyFile, creating the file with a new random key when it is missing;
		/// without a file the persistent key lives as long as the service.
		/// </summary>
		public EncryptionService(string keyFile)
		{
			byte[] key = null;

			if (!string.IsNullOrEmpty(keyFile) && File.Exists(keyFile))
				key = Convert.FromBase64String(File.ReadAllText(keyFile).Trim());

			if (key == null || key.Length != 64)
			{
				key = new byte[64];
				using (var random = RandomNumberGenerator.Create())
					random.GetBytes(key);

				if (!string.IsNullOrEmpty(keyFile))
					File.WriteAllText(keyFile, Convert.ToBase64String(key));
			}

			Buffer.BlockCopy(key, 0, m_StorageKey, 0, 32);
			Buffer.BlockCopy(key, 32, m_SigningKey, 0, 32);

			using (var sha = SHA256.Create())
				PersistentSignature = Convert.ToBase64String(sha.ComputeHash(key));

			m_Ephemeral = new RSACryptoServiceProvider(EphemeralKeySize);
		}

		/// <summary>A stable text that stands for the persistent key (the salt of the "default" accounts).</summary>
		public string PersistentSignature { get; private set; }

		/// <summary>The public half of the ephemeral RSA key, as an RSAKeyValue element.</summary>
		public string EphemeralXmlKey
		{
			get { return m_Ephemeral.ToXmlString(false); }
		}

		/// <summary>Base64 of the MD5 of the lower-cased text: the salt that the client derives its key with.</summary>
		public string SimpleHash(string value)
		{
			return Convert.ToBase64String(Md5(value));
		}

		/// <summary>The client's key derivation: PBKDF2 of the password over SimpleHash(salt), base64.</summary>
		public string DeriveKey(string password, string salt)
		{
			using (var pbkdf2 = new Rfc2898DeriveBytes(password, Md5(salt)))
				return Convert.ToBase64String(pbkdf2.GetBytes(DerivedKeyLength));
		}

		/// <summary>Decrypts a base64 text that the client encrypted with the ephemeral public key (PKCS#1 v1.5).</summary>
		public string EphemeralDecrypt(string value)
		{
			lock (m_Ephemeral)
				return Encoding.UTF8.GetString(m_Ephemeral.Decrypt(Convert.FromBase64String(value), false));
		}

		/// <summary>AES-256-CBC with a random IV under the persistent key, authenticated by HMAC-SHA256; base64 of IV, cipher text and MAC.</summary>
		public string PersistentEncrypt(string value)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = m_StorageKey;
				aes.GenerateIV();

				byte[] plain = Encoding.UTF8.GetBytes(value);
				byte[] cipher;
				using (var encryptor = aes.CreateEncryptor())
					cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

				byte[] data = new byte[aes.IV.Length + cipher.Length];
				Buffer.BlockCopy(aes.IV, 0, data, 0, aes.IV.Length);
				Buffer.BlockCopy(cipher, 0, data, aes.IV.Length, cipher.Length);

				byte[] mac = Mac(data, 0, data.Length);
				byte[] result = new byte[data.Length + mac.Length];
				Buffer.BlockCopy(data, 0, result, 0, data.Length);
				Buffer.BlockCopy(mac, 0, result, data.Length, mac.Length);
				return Convert.ToBase64String(result);
			}
		}

		/// <summary>Reverses PersistentEncrypt; throws a CryptographicException for a text that it did not make.</summary>
		public string PersistentDecrypt(string value)
		{
			byte[] data = Convert.FromBase64String(value ?? "");
			if (data.Length < 16 + 16 + 32)
				throw new CryptographicException("Not a persistent cipher text.");

			int length = data.Length - 32;
			if (!SameBytes(Mac(data, 0, length), 0, data, length))
				throw new CryptographicException("Persistent cipher text does not match its key.");

			using (var aes = Aes.Create())
			{
				aes.Key = m_StorageKey;
				byte[] iv = new byte[16];
				Buffer.BlockCopy(data, 0, iv, 0, 16);
				aes.IV = iv;

				using (var decryptor = aes.CreateDecryptor())
					return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, length - 16));
			}
		}

		/// <summary>base64url(payload) "." base64url(HMAC-SHA256 of the first part under the persistent key).</summary>
		public string SignToken(string payload)
		{
			string body = ToBase64Url(Encoding.UTF8.GetBytes(payload));
			byte[] bodyBytes = Encoding.ASCII.GetBytes(body);
			return body + "." + ToBase64Url(Mac(bodyBytes, 0, bodyBytes.Length));
		}

		/// <summary>The payload of a token that SignToken made with this key, or null.</summary>
		public string VerifyToken(string token)
		{
			if (string.IsNullOrEmpty(token))
				return null;

			string[] parts = token.Split('.');
			if (parts.Length != 2)
				return null;

			try
			{
				byte[] bodyBytes = Encoding.ASCII.GetBytes(parts[0]);
				byte[] signature = FromBase64Url(parts[1]);

				if (signature.Length != 32 || !SameBytes(Mac(bodyBytes, 0, bodyBytes.Length), 0, signature, 0))
					return null;

				return Encoding.UTF8.GetString(FromBase64Url(parts[0]));
			}
			catch (FormatException)
			{
				return null;
			}
		}

		private static byte[] Md5(string value)
		{
			using (var md5 = MD5.Create())
				return md5.ComputeHash(Encoding.UTF8.GetBytes((value ?? "").ToLowerInvariant()));
		}

		private byte[] Mac(byte[] data, int offset, int count)
		{
			using (var hmac = new HMACSHA256(m_SigningKey))
				return hmac.ComputeHash(data, offset, count);
		}

		private static bool SameBytes(byte[] expected, int expectedOffset, byte[] actual, int actualOffset)
		{
			int difference = 0;
			for (int index = 0; index < 32; index++)
				difference |= expected[expectedOffset + index] ^ actual[actualOffset + index];
			return difference == 0;
		}

		private static string ToBase64Url(byte[] data)
		{
			return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		private static byte[] FromBase64Url(string text)
		{
			string base64 = text.Replace('-', '+').Replace('_', '/');
			return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
		}
	}
}
