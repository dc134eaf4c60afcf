using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ZalriRex.Admin
{
	/// <summary>
	/// What the dialer reads of the admin data: outbound activities (table "OutboundActivity", flat records
	/// with the dialer's settings and their "DataSources"), campaigns, locations and number formats. Each
	/// is read from the store when asked, so what the admin API commits counts at once.
	/// </summary>
	public partial class AdminAccess
	{
		/// <summary>Whether the admin data is of the second version, whose numbers are converted between a campaign's and a location's format.</summary>
		public static bool IsV2 { get; set; }

		/// <summary>The workflow that every activity runs unless it names its own.</summary>
		public string GlobalWorkflow { get; set; }

		public IEnumerable<OutboundActivity> OutboundActivities
		{
			get { return Records("OutboundActivity").Select(r => ReadOutboundActivity(r.Key, r.Value)).ToList(); }
		}

		public OutboundActivity GetOutboundActivity(string activityId)
		{
			return OutboundActivities.FirstOrDefault(a => string.Equals(a.Id, activityId, StringComparison.OrdinalIgnoreCase));
		}

		public Campaign GetCampaign(string campaignId)
		{
			return Records("Campaign").Where(r => string.Equals(Value(r.Value, "Id") ?? r.Key, campaignId, StringComparison.OrdinalIgnoreCase))
				.Select(r => new Campaign
				{
					Id = Value(r.Value, "Id") ?? r.Key,
					Description = Value(r.Value, "Description"),
					AppointmentsContext = Value(r.Value, "AppointmentsContext"),
					SystemTable = Value(r.Value, "SystemTable"),
					QuotasTable = Value(r.Value, "QuotasTable"),
					QuotasTimeRelatedField = Value(r.Value, "QuotasTimeRelatedField"),
					QuotasGranularity = Number(Value(r.Value, "QuotasGranularity")),
					QuotasMinimumDelay = Number(Value(r.Value, "QuotasMinimumDelay")),
					QuotasMaximumDelay = Number(Value(r.Value, "QuotasMaximumDelay")),
					QuotasTimeRelatedFieldIsNow = Value(r.Value, "QuotasTimeRelatedFieldIsNow") == "true",
					NumberFormat = Value(r.Value, "NumberFormat"),
				}).FirstOrDefault();
		}

		public Location GetLocation(string locationId)
		{
			return Records("Location").Where(r => string.Equals(Value(r.Value, "Id") ?? r.Key, locationId, StringComparison.OrdinalIgnoreCase))
				.Select(r => new Location { Id = Value(r.Value, "Id") ?? r.Key, NumberFormat = Value(r.Value, "NumberFormat") }).FirstOrDefault();
		}

		/// <summary>The number format of that id; the admin data defines only the global one, "Global".</summary>
		public NumberFormat GetNumberFormat(string numberFormatId)
		{
			return string.Equals(numberFormatId, GlobalFormatEngine.Engine.Description, StringComparison.OrdinalIgnoreCase)
				? new NumberFormat { Id = numberFormatId, Engine = GlobalFormatEngine.Engine } : null;
		}

		/// <summary>The action of the activity's closed planning at that time, or null while it is open.</summary>
		public ClosedAction CheckCachedPlanning(string activityId, DateTime time)
		{
			return CheckPlanning(activityId, time);
		}

		/// <summary>The admin data has no rights: a known agent has every right, an unknown user none (null).</summary>
		public bool? HasSupervisorFullRight(string userId, AdminObject adminObject)
		{
			return GetAgent(userId) != null ? true : null;
		}

		private OutboundActivity ReadOutboundActivity(string key, JObject r)
		{
			int maxDialAttempts = Number(Value(r, "MaxDialAttempts"));
			return new OutboundActivity
			{
				Id = Value(r, "Id") ?? key,
				Type = Value(r, "Type") == null ? MediaType.Voice : Media(Value(r, "Type")),
				Active = Value(r, "Active") != "false",
				Description = Value(r, "Description"),
				CampaignId = Value(r, "CampaignId") ?? Value(r["Campaign"] as JObject, "Id"),
				QueueId = Value(r, "QueueId") ?? Value(r["Queue"] as JObject, "Id"),
				BestCallbackActivity = Value(r, "BestCallbackActivity") ?? Value(r, "Id") ?? key,
				Mode = DialerEnum<DialingMode>(Value(r, "Mode")),
				Paused = Value(r, "Paused") == "true",
				BlackListCategory = Number(Value(r, "BlackListCategory")),
				BlackListProvider = Value(r, "BlackListProvider"),
				EnqueueCallbacks = Value(r, "EnqueueCallbacks") == "true",
				LocationId = Value(r, "LocationId"),
				AbandonRateInterpretation = DialerEnum<AbandonRateMode>(Value(r, "AbandonRateInterpretation")),
				MaxAbandons = Number(Value(r, "MaxAbandons")),
				MaxDialPerAgent = Number(Value(r, "MaxDialPerAgent")),
				DialPerAgent = Number(Value(r, "DialPerAgent")),
				DialAttemptsRules = Number(Value(r, "DialAttemptsRules")),
				CallbackRule = new CallbackRule { MaxDialAttempts = maxDialAttempts },
				DataSources = ((r["DataSources"] as JArray) ?? new JArray()).OfType<JObject>().Select(ReadDataSource).ToList(),
			};
		}

		/// <summary>A contact list: "Configuration" holds the contacts source's settings as XML, its root's children being the settings.</summary>
		private static ActivityDataSource ReadDataSource(JObject r)
		{
			XmlNode configuration = null;
			string xml = Value(r, "Configuration");
			if (!string.IsNullOrEmpty(xml))
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				configuration = doc.DocumentElement;
			}
			return new ActivityDataSource
			{
				Id = Value(r, "Id"),
				Type = Value(r, "Type"),
				Connection = Value(r, "Connection"),
				DataSource = Value(r, "DataSource"),
				Configuration = configuration,
			};
		}

		private static T DialerEnum<T>(string value) where T : struct
		{
			T result;
			return System.Enum.TryParse(value, true, out result) ? result : default(T);
		}
	}
}
