using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Belnolia.Api.Admin.Data;
using Newtonsoft.Json.Linq;

namespace ZalriRex.Admin
{
	public delegate void InitializedDelegate();

	/// <summary>
	/// The admin data as the server parts read it: the JSON file named by the "dataFile" setting, one object
	/// per table ("Agent", "InboundActivity", "Queue", ...) holding the records by id. It is the admin API's
	/// store, so what the API commits is read here at once; the agents' password keys are written back to it.
	/// </summary>
	public partial class AdminAccess
	{
		private readonly object m_Sync = new object();
		private List<Agent> m_Agents = new List<Agent>();
		private List<InboundActivity> m_InboundActivities = new List<InboundActivity>();
		private List<Queue> m_Queues = new List<Queue>();

		public event InitializedDelegate InitializedEvent;

		/// <summary>Built by the server as a domain object: "dataFile" names the admin data, "legacyKey" the secret of the older password form.</summary>
		public AdminAccess(NameValueCollection settings)
		{
			LoginEncrypter = new LoginEncrypter(settings?["legacyKey"]);
			Store = new AdminStore(settings?["dataFile"]);
			Store.Changed += Read;
			Read();
		}

		/// <summary>The admin data that the admin API works on.</summary>
		public AdminStore Store { get; private set; }

		/// <summary>The admin data of a SQL Server database: not available in this build, whose admin data is a file.</summary>
		public AdminAccess(ZalriRex.Data.DBConnectionProperties connectionProperties)
		{
			throw new NotSupportedException("The admin database (" + connectionProperties?.ConnectionString + ") can't be reached: the admin data is the file named by the AdminAccess domain object.");
		}

		public LoginEncrypter LoginEncrypter { get; private set; }

		/// <summary>The data is read when built; Start tells the listeners that it is there.</summary>
		public bool Start(bool waitInitialized, bool readOnly)
		{
			InitializedEvent?.Invoke();
			return true;
		}

		public IEnumerable<Agent> Agents
		{
			get { lock (m_Sync) return m_Agents.ToList(); }
		}

		public Agent GetAgent(string agentId)
		{
			lock (m_Sync)
				return m_Agents.FirstOrDefault(a => string.Equals(a.Id, agentId, StringComparison.OrdinalIgnoreCase));
		}

		public Agent GetAgentByAccount(string account)
		{
			lock (m_Sync)
				return m_Agents.FirstOrDefault(a => account != null && string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Compares the older form of a password with the agent's stored key.</summary>
		public bool VerifyAgentPassword(Agent agent, string encryptedPassword)
		{
			return agent != null && LoginEncrypter.VerifyPassword(encryptedPassword, agent.PassKey, false);
		}

		public string EncryptPassword(string password)
		{
			return LoginEncrypter.EncryptPassword(password);
		}

		/// <summary>The inbound activity of that id or address for the media, or null.</summary>
		public InboundActivity GetInboundActivity(string idOrAddress, MediaType mediaType)
		{
			lock (m_Sync)
				return m_InboundActivities.FirstOrDefault(a => (a.Type == MediaType.None || (a.Type & mediaType) != 0)
					&& (string.Equals(a.Id, idOrAddress, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Address, idOrAddress, StringComparison.OrdinalIgnoreCase)));
		}

		public IActivity GetActivity(string activityId)
		{
			lock (m_Sync)
				return m_InboundActivities.FirstOrDefault(a => string.Equals(a.Id, activityId, StringComparison.OrdinalIgnoreCase))
					?? (IActivity)GetOutboundActivity(activityId);
		}

		public Queue GetQueueByShortCode(string shortCode)
		{
			lock (m_Sync)
				return m_Queues.FirstOrDefault(q => shortCode != null && string.Equals(q.ShortCode, shortCode, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The admin data holds no plannings: every activity is open, so there is no closed action.</summary>
		public ClosedAction CheckPlanning(string activityId, DateTime time)
		{
			return null;
		}

		/// <summary>The contact's dynamic URL parameters: the admin data defines none beyond those the contact has.</summary>
		public object EvaluateDynamicParameters(string firstValue, string secondValue, string activityId, NameValueCollection currentValues)
		{
			return new NameValueCollection(currentValues ?? new NameValueCollection());
		}

		/// <summary>Stores the agent's new password key and its validity, in memory and in the file.</summary>
		public void SaveAgentPassKey(Agent agent, string passKey, DateTime validity)
		{
			lock (m_Sync)
			{
				agent.PassKey = passKey;
				agent.PasswordValidity = validity;
			}
			KeyValuePair<string, JObject> record = Store.Records("Agent").FirstOrDefault(r => string.Equals(Value(r.Value, "Id") ?? r.Key, agent.Id, StringComparison.OrdinalIgnoreCase));
			if (record.Value != null)
				Store.Update("Agent", record.Key, r =>
				{
					r["PassKey"] = passKey;
					r["PasswordValidity"] = validity.ToString("O", CultureInfo.InvariantCulture);
				});
		}

		private void Read()
		{
			lock (m_Sync)
				ReadRecords();
		}

		private void ReadRecords()
		{
			m_Agents = Records("Agent").Select(r => new Agent
			{
				Id = Value(r.Value, "Id") ?? r.Key,
				Account = Value(r.Value, "Account"),
				PassKey = Value(r.Value, "PassKey"),
				PasswordValidity = Date(Value(r.Value, "PasswordValidity")),
				ExternalEmployeeId = Value(r.Value, "ExternalEmployeeId"),
				FirstName = Value(r.Value, "FirstName"),
				LastName = Value(r.Value, "LastName"),
				Description = Value(r.Value, "Description"),
				DisplayText = Value(r.Value, "DisplayText"),
				ShortDisplayText = Value(r.Value, "ShortDisplayText"),
			}).ToList();

			m_InboundActivities = Records("InboundActivity").Select(r => new InboundActivity
			{
				Id = Value(r.Value, "Id") ?? r.Key,
				Type = Media(Value(r.Value, "Type")),
				Active = Value(r.Value, "Active") != "false",
				Description = Value(r.Value, "Description"),
				Address = Value(r.Value, "Address"),
				CampaignId = Value(r.Value, "CampaignId") ?? Value(r.Value["Campaign"] as JObject, "Id"),
				QueueId = Value(r.Value, "QueueId") ?? Value(r.Value["Queue"] as JObject, "Id"),
				PluginId = Value(r.Value, "PluginId"),
				InitialProfit = Number(Value(r.Value, "InitialProfit")),
				AlternateInitialProfit = Number(Value(r.Value, "AlternateInitialProfit")),
				AlternateInitialProfitRule = Value(r.Value, "AlternateInitialProfitRule"),
				Reject = Value(r.Value, "Reject") == "true",
			}).ToList();

			m_Queues = Records("Queue").Select(r => new Queue
			{
				Id = Value(r.Value, "Id") ?? r.Key,
				ShortCode = Value(r.Value, "ShortCode"),
				Description = Value(r.Value, "Description"),
			}).ToList();
		}

		private IEnumerable<KeyValuePair<string, JObject>> Records(string table)
		{
			return Store.Records(table);
		}

		private static string Value(JObject record, string name)
		{
			JToken token = record?.GetValue(name, StringComparison.OrdinalIgnoreCase);
			if (token == null || token.Type == JTokenType.Null || token is JContainer)
				return null;
			if (token.Type == JTokenType.Boolean)
				return (bool)token ? "true" : "false";
			if (token.Type == JTokenType.Date)
				return ((DateTime)token).ToString("O", CultureInfo.InvariantCulture);
			return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
		}

		private static DateTime Date(string value)
		{
			DateTime date;
			return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) ? date : DateTime.MaxValue;
		}

		private static int Number(string value)
		{
			int number;
			return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
		}

		private static MediaType Media(string value)
		{
			MediaType media;
			return Enum.TryParse(value, true, out media) ? media : MediaType.None;
		}
	}
}
