using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZalriRex.Admin
{
	public delegate void InitializedDelegate();

	/// <summary>
	/// The admin data as the server parts read it: the JSON file named by the "dataFile" setting, one object
	/// per table ("Agent", "InboundActivity", "Queue", ...) holding the records by id. The agents' password
	/// keys are written back to the file.
	/// </summary>
	public partial class AdminAccess
	{
		private readonly object m_Sync = new object();
		private readonly string m_DataFile;
		private XElement m_Data = new XElement("root", new XAttribute("type", "object"));
		private List<Agent> m_Agents = new List<Agent>();
		private List<InboundActivity> m_InboundActivities = new List<InboundActivity>();
		private List<Queue> m_Queues = new List<Queue>();

		public event InitializedDelegate InitializedEvent;

		/// <summary>Built by the server as a domain object: "dataFile" names the admin data, "legacyKey" the secret of the older password form.</summary>
		public AdminAccess(NameValueCollection settings)
		{
			m_DataFile = settings?["dataFile"];
			LoginEncrypter = new LoginEncrypter(settings?["legacyKey"]);
			if (!string.IsNullOrEmpty(m_DataFile) && File.Exists(m_DataFile))
			{
				using (var stream = File.OpenRead(m_DataFile))
				using (var reader = JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
					m_Data = XElement.Load(reader);
			}
			Read();
		}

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
				return m_InboundActivities.FirstOrDefault(a => string.Equals(a.Id, activityId, StringComparison.OrdinalIgnoreCase));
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

				XElement record = Records("Agent").FirstOrDefault(r => string.Equals(Value(r, "Id") ?? Key(r), agent.Id, StringComparison.OrdinalIgnoreCase));
				if (record != null)
				{
					SetValue(record, "PassKey", passKey);
					SetValue(record, "PasswordValidity", validity.ToString("O", CultureInfo.InvariantCulture));
				}

				if (!string.IsNullOrEmpty(m_DataFile))
				{
					using (var stream = File.Create(m_DataFile))
					using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, true, true))
						m_Data.WriteTo(writer);
				}
			}
		}

		private void Read()
		{
			m_Agents = Records("Agent").Select(r => new Agent
			{
				Id = Value(r, "Id") ?? Key(r),
				Account = Value(r, "Account"),
				PassKey = Value(r, "PassKey"),
				PasswordValidity = Date(Value(r, "PasswordValidity")),
				ExternalEmployeeId = Value(r, "ExternalEmployeeId"),
				FirstName = Value(r, "FirstName"),
				LastName = Value(r, "LastName"),
				Description = Value(r, "Description"),
				DisplayText = Value(r, "DisplayText"),
				ShortDisplayText = Value(r, "ShortDisplayText"),
			}).ToList();

			m_InboundActivities = Records("InboundActivity").Select(r => new InboundActivity
			{
				Id = Value(r, "Id") ?? Key(r),
				Type = Media(Value(r, "Type")),
				Active = Value(r, "Active") != "false",
				Description = Value(r, "Description"),
				Address = Value(r, "Address"),
				CampaignId = Value(r, "CampaignId") ?? Value(r.Element("Campaign"), "Id"),
				QueueId = Value(r, "QueueId") ?? Value(r.Element("Queue"), "Id"),
				PluginId = Value(r, "PluginId"),
				InitialProfit = Number(Value(r, "InitialProfit")),
				AlternateInitialProfit = Number(Value(r, "AlternateInitialProfit")),
				AlternateInitialProfitRule = Value(r, "AlternateInitialProfitRule"),
				Reject = Value(r, "Reject") == "true",
			}).ToList();

			m_Queues = Records("Queue").Select(r => new Queue
			{
				Id = Value(r, "Id") ?? Key(r),
				ShortCode = Value(r, "ShortCode"),
				Description = Value(r, "Description"),
			}).ToList();
		}

		// JSON read as XML: an object's members are elements named by the key, or <item item="key"> where the key is no XML name.
		private IEnumerable<XElement> Records(string table)
		{
			XElement tableElement = m_Data.Elements().FirstOrDefault(e => string.Equals(Key(e), table, StringComparison.OrdinalIgnoreCase));
			return tableElement == null ? Enumerable.Empty<XElement>() : tableElement.Elements();
		}

		private static string Key(XElement element)
		{
			return (string)element.Attribute("item") ?? element.Name.LocalName;
		}

		private static string Value(XElement record, string name)
		{
			XElement element = record?.Elements().FirstOrDefault(e => string.Equals(Key(e), name, StringComparison.OrdinalIgnoreCase));
			if (element == null || (string)element.Attribute("type") == "null" || element.HasElements)
				return null;
			return element.Value;
		}

		private static void SetValue(XElement record, string name, string value)
		{
			XElement element = record.Elements().FirstOrDefault(e => string.Equals(Key(e), name, StringComparison.OrdinalIgnoreCase));
			if (element == null)
				record.Add(element = new XElement(name));
			element.SetAttributeValue("type", "string");
			element.Value = value ?? "";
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
