using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZalriRex.Admin
{
	/// <summary>An agent of the admin data (table "Agent").</summary>
	public partial class Agent
	{
		public string Id { get; set; }
		public string Account { get; set; }
		/// <summary>The stored password key (the sign-on's storage form).</summary>
		public string PassKey { get; set; }
		public DateTime PasswordValidity { get; set; }
		public string ExternalEmployeeId { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Description { get; set; }
		public string DisplayText { get; set; }
		public string ShortDisplayText { get; set; }
	}

	/// <summary>An activity of a campaign.</summary>
	public partial interface IActivity
	{
		string Id { get; }
		MediaType Type { get; }
		XmlNode ProviderConfigSettings { get; }
		bool Active { get; }
		string Description { get; }
	}

	/// <summary>An inbound activity (table "InboundActivity"): where contacts of its address are queued.</summary>
	public partial class InboundActivity : IActivity
	{
		public string Id { get; set; }
		public MediaType Type { get; set; }
		public XmlNode ProviderConfigSettings { get; set; }
		public bool Active { get; set; }
		public string Description { get; set; }
		/// <summary>What the contacts of the activity come to: for a chat, the chat application's id.</summary>
		public string Address { get; set; }
		public string CampaignId { get; set; }
		public string QueueId { get; set; }
		public string PluginId { get; set; }
		public int InitialProfit { get; set; }
		public int AlternateInitialProfit { get; set; }
		public string AlternateInitialProfitRule { get; set; }
		/// <summary>The activity turns its contacts away.</summary>
		public bool Reject { get; set; }
	}

	/// <summary>A queue (table "Queue").</summary>
	public partial class Queue
	{
		public string Id { get; set; }
		public string ShortCode { get; set; }
		public string Description { get; set; }
	}

	/// <summary>What to do with a contact while its activity's planning is closed.</summary>
	public enum OverflowAction
	{
		None,
		OverflowRedirect,
		OverflowReturn,
		OverflowReturnWithParam,
		OverflowRedivert,
	}

	public partial class ClosedAction
	{
		public OverflowAction ActionTypeValue { get; set; }
		public string Param { get; set; }
	}

	/// <summary>
	/// The admin data's older password form: AES under a key made from the admin data's secret, with a
	/// fixed IV so that the same password always gives the same text.
	/// </summary>
	public partial class LoginEncrypter
	{
		private readonly byte[] m_Key;

		public LoginEncrypter(string secret)
		{
			using (var sha = SHA256.Create())
				m_Key = sha.ComputeHash(Encoding.UTF8.GetBytes(secret ?? ""));
		}

		public string EncryptPassword(string password)
		{
			using (var aes = Aes.Create())
			using (var encryptor = aes.CreateEncryptor(m_Key, new byte[16]))
			{
				byte[] plain = Encoding.UTF8.GetBytes(password ?? "");
				return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
			}
		}

		/// <summary>Throws for a text that is not of this form.</summary>
		public string DecryptPassword(string encryptedPassword)
		{
			using (var aes = Aes.Create())
			using (var decryptor = aes.CreateDecryptor(m_Key, new byte[16]))
			{
				byte[] cipher = Convert.FromBase64String(encryptedPassword ?? "");
				return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
			}
		}

		/// <summary>Whether the password matches the stored text; encrypt says the password is clear text to encrypt first.</summary>
		public bool VerifyPassword(string password, string storedPassword, bool encrypt)
		{
			return storedPassword != null && storedPassword == (encrypt ? EncryptPassword(password) : password);
		}
	}
}
