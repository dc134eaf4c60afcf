using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// The dialer: one ActivityEngine per outbound activity of the admin data, the dialer client that hands the
	/// dials to the dispatcher, the agents it locks for dials, and the dials' statistics. Dials, agent locks and
	/// activity remarks are dispatcher items and data: a Contact item per dial id, the agent's User item, the
	/// activity's OutboundCampaign item.
	/// </summary>
	public class DialerEngine : IDisposable
	{
		private static IMonitoring s_Monitoring = new NullMonitoring();
		private readonly Dictionary<string, ActivityEngine> m_Activities = new Dictionary<string, ActivityEngine>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, Agent> m_Agents = new Dictionary<string, Agent>(StringComparer.OrdinalIgnoreCase);
		private readonly DBConnectionProperties m_ConnectionProperties;
		private Timer m_CleanTimer;
		private readonly object m_DialLock = new object();

		internal DispatcherClient m_MainDispatcher;

		public DialerEngine(AdminAccess admin, IDialerSettings settings, HttpDomainSettings domainSettings, DispatcherClient dispatcher, DBConnectionProperties connectionProperties)
		{
			Admin = admin;
			DialerSettings = settings;
			DomainSettings = domainSettings;
			m_MainDispatcher = dispatcher;
			m_ConnectionProperties = connectionProperties;
			DialerStats = new DialerStatistics();
			Client = new DialerClient(this);
		}

		public static IMonitoring Monitoring
		{
			get { return s_Monitoring; }
			set { s_Monitoring = value ?? new NullMonitoring(); }
		}

		public AdminAccess Admin { get; private set; }
		public IDialerSettings DialerSettings { get; private set; }
		public HttpDomainSettings DomainSettings { get; private set; }
		public DialerStatistics DialerStats { get; private set; }
		public DialerClient Client { get; private set; }

		/// <summary>Builds an ActivityEngine for each active outbound activity and cleans them every second.</summary>
		public void Start()
		{
			foreach (OutboundActivity activity in Admin.OutboundActivities.Where(a => a.Active))
			{
				ActivityEngine engine = new ActivityEngine(new DialerActivity(this, activity, Monitoring), m_ConnectionProperties, this) { Monitoring = Monitoring };
				lock (m_Activities)
					m_Activities[activity.Id] = engine;
			}
			m_CleanTimer = new Timer(s => Clean(), null, 1000, 1000);
		}

		public ActivityEngine GetActivityEngine(string activityId)
		{
			ActivityEngine engine;
			lock (m_Activities)
				return activityId != null && m_Activities.TryGetValue(activityId, out engine) ? engine : null;
		}

		private void Clean()
		{
			ActivityEngine[] engines;
			lock (m_Activities)
				engines = m_Activities.Values.ToArray();
			foreach (ActivityEngine engine in engines)
			{
				try
				{
					engine.Clean();
					engine.DBAction();
				}
				catch (Exception ex)
				{
					Monitoring.Log(ex, "Dialer");
				}
			}
		}

		/// <summary>
		/// Dials the next contact of each active, unpaused activity that has no dial of its own running, under an id
		/// the dialer gives (the dialer's own dial ids are formatted with a hidden string).
		/// </summary>
		public void DialIdleActivities()
		{
			if (!Monitor.TryEnter(m_DialLock))
				return;
			try
			{
				ActivityEngine[] engines;
				lock (m_Activities)
					engines = m_Activities.Values.ToArray();
				foreach (ActivityEngine engine in engines.Where(e => e.IsActive && !e.IsPaused && e.m_ContactsTable.Count == 0))
				{
					try
					{
						foreach (Contact contact in engine.ContactsManager.GetNextContacts(1, null))
						{
							contact.DialerClient = Client;
							engine.DialLocked(contact, null, Guid.NewGuid().ToString("N"));
						}
					}
					catch (Exception ex)
					{
						Monitoring.Log(ex, "Dialer");
					}
				}
			}
			finally
			{
				Monitor.Exit(m_DialLock);
			}
		}

		public void Dispose()
		{
			if (m_CleanTimer != null)
				m_CleanTimer.Dispose();
			lock (m_Activities)
			{
				foreach (ActivityEngine engine in m_Activities.Values)
					engine.Dispose();
				m_Activities.Clear();
			}
		}

		#region Dispatching

		public void DispatchActivityRemarks(string activityId, string remarks, int connectionProbability, int congestionRatio, int alertLevel)
		{
			m_MainDispatcher.SetItemData(DispatcherItemTypes.OutboundCampaign, activityId,
				new string[] { "Remarks", "ConnectionProbability", "CongestionRatio", "AlertLevel" },
				new object[] { remarks, connectionProbability, congestionRatio, alertLevel });
		}

		public void DispatchSupInfo(SystemDataInformation info)
		{
			m_MainDispatcher.SetItemData(DispatcherItemTypes.OutboundCampaign, info.ActivityId, "CampaignId", info.CampaignId);
		}

		/// <summary>Marks the agent locked for a dial: false when another dial holds it.</summary>
		public bool DispatchLockAgent(string agentId, string lockInfo)
		{
			if (m_MainDispatcher.GetItemData(DispatcherItemTypes.User, agentId, "DialerLock") != null)
				return false;
			return m_MainDispatcher.SetItemData(DispatcherItemTypes.User, agentId, "DialerLock", lockInfo);
		}

		public void DispatchUnlockAgent(string agentId)
		{
			m_MainDispatcher.SetItemData(DispatcherItemTypes.User, agentId, "DialerLock", null);
		}

		public void DispatchReadyVoice(string agentId)
		{
			m_MainDispatcher.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.Voice, false, true, 1));
		}

		#endregion

		#region Agents

		private Agent GetAgent(string agentId)
		{
			lock (m_Agents)
			{
				Agent agent;
				if (!m_Agents.TryGetValue(agentId, out agent))
					m_Agents[agentId] = agent = new Agent(agentId, this);
				return agent;
			}
		}

		/// <summary>Unlocks the agent a dial was locked on (the lock id is the agent's id); ready: the agent may be made ready again.</summary>
		public void UnlockAgent(string lockId, bool triggerReady)
		{
			if (string.IsNullOrEmpty(lockId))
				return;
			GetAgent(lockId).SetUnlocked(this, triggerReady);
		}

		/// <summary>The cost between two locations (negative: not allowed).</summary>
		public int ComputeLocationCost(string source, string destination)
		{
			return (int)Admin.GetLocationCost(source, destination);
		}

		/// <summary>The agents of a dialing group (table "DialingGroup", its "Agents" ids).</summary>
		public string[] GetAgentsInDialingGroup(string dialingGroupId)
		{
			foreach (KeyValuePair<string, JObject> record in Admin.Store.Records("DialingGroup"))
			{
				string id = (string)record.Value["Id"] ?? record.Key;
				if (string.Equals(id, dialingGroupId, StringComparison.OrdinalIgnoreCase))
					return ((record.Value["Agents"] as JArray) ?? new JArray()).Select(a => (string)a).ToArray();
			}
			return new string[0];
		}

		#endregion

		/// <summary>The black-list provider of the activity, from the domain's factory; null when it has none.</summary>
		public IBlackListProvider GetBlackListProvider(string activityId)
		{
			OutboundActivity activity = Admin.GetActivity(activityId) as OutboundActivity;
			IBlackListFactory factory = DomainSettings == null ? null : DomainSettings.Domain[ApplicationServerSettings.BlackListFactory] as IBlackListFactory;
			if (activity == null || activity.BlackListProvider == null || factory == null)
				return null;
			return factory.GetBlackListProvider(activity.BlackListProvider);
		}

		/// <summary>Writes what a dial is about on its Contact item and counts it.</summary>
		public void AddDialData(string dialId, string contactId, int dataSourceIndex, string contactListId, string activityId, ContactDestinationRole role, ContactDestinationType type, MediaType media)
		{
			m_MainDispatcher.AddItem(DispatcherItemTypes.Contact, dialId);
			m_MainDispatcher.SetItemData(DispatcherItemTypes.Contact, dialId,
				new string[] { "ContactId", "ContactListId", "DataSourceIndex", "ActivityId", "DestinationRole", "DestinationType", "Media" },
				new object[] { contactId, contactListId, dataSourceIndex, activityId, role.ToString(), type.ToString(), media.ToString() });
			DialerStats.Dialed(activityId, media);
		}

		public string GetUUI(string dialId)
		{
			return m_MainDispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, "UUI") as string;
		}

		/// <summary>Whether the campaign's callbacks whose date range ended are to be checked: for every campaign.</summary>
		public bool DateRangeExitedCallbackcheckNeeded(string campaignId)
		{
			return true;
		}

		#region Requests on a dial (the arguments of the activity engine's request after the dial id, in order)

		private ActivityEngine FindEngine(string dialId)
		{
			lock (m_Activities)
				return m_Activities.Values.FirstOrDefault(e => e.Handles(dialId)) ?? m_Activities.Values.FirstOrDefault(e => e.WasHandling(dialId));
		}

		/// <summary>(internalId, agentId, increaseDialed): the destination is on the black list; the contact is not retried.</summary>
		public void OnContactBlackListRequested(DispatcherItemTypes itemType, string dialId, string name, object[] args)
		{
			ActivityEngine engine = FindEngine(dialId);
			if (engine != null)
				engine.ContactDoNotRetryRequested(dialId, (string)args[0], ContactState.DestinationInBlackList, (string)args[1], (bool)args[2]);
		}

		/// <summary>(internalId, state, agentId, increaseDialed).</summary>
		public void OnContactDoNotRetryRequested(DispatcherItemTypes itemType, string dialId, string name, object[] args)
		{
			ActivityEngine engine = FindEngine(dialId);
			if (engine != null)
				engine.ContactDoNotRetryRequested(dialId, (string)args[0], (ContactState)args[1], (string)args[2], (bool)args[3]);
		}

		/// <summary>(internalId, ignoreMaxDialAttempts, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed).</summary>
		public void OnContactRetryAtRequested(DispatcherItemTypes itemType, string dialId, string name, object[] args)
		{
			ActivityEngine engine = FindEngine(dialId);
			if (engine != null)
				engine.ContactRetryAtRequested(dialId, (string)args[0], (bool)args[1], (ContactState)args[2], (string)args[3], (DateTime)args[4], (int)args[5], (string)args[6], (bool)args[7]);
		}

		/// <summary>(internalId, ignoreMaxDialAttempts, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed).</summary>
		public void OnContactRetryNotBeforeRequested(DispatcherItemTypes itemType, string dialId, string name, object[] args)
		{
			ActivityEngine engine = FindEngine(dialId);
			if (engine != null)
				engine.ContactRetryNotBeforeRequested(dialId, (string)args[0], (bool)args[1], (ContactState)args[2], (string)args[3], (DateTime)args[4], (int)args[5], (string)args[6], (bool)args[7]);
		}

		/// <summary>(internalId, ignoreMaxDialAttempts, agentId, targetAgentId, targetDestination, startDate, endDate, dialingModeOverride,
		/// activityChange, increaseDialed, locationId, voicemail, voicemailResource, uui, immediateLock).</summary>
		public void OnContactCallbackRequested(DispatcherItemTypes itemType, string dialId, string name, object[] args)
		{
			ActivityEngine engine = FindEngine(dialId);
			if (engine != null)
				engine.ContactCallbackRequested(dialId, (string)args[0], (bool)args[1], (string)args[2], (string)args[3], (string)args[4], (DateTime)args[5], (DateTime)args[6],
					(int)args[7], (string)args[8], (bool)args[9], (string)args[10], (string)args[11], (string)args[12], (string)args[13], (bool)args[14]);
		}

		#endregion

		/// <summary>
		/// Hands the dials to the dispatcher: each dial is its Contact item (id = dial id) with the dial's data, and a
		/// trigger on it ("Dial", "EnqueueDial", "CancelDialing", "DialingFinished") for the telephony side, which
		/// reports the progress back through ActivityEngine.DialingProgress.
		/// </summary>
		public class DialerClient
		{
			private readonly DialerEngine m_Engine;

			public DialerClient(DialerEngine engine)
			{
				m_Engine = engine;
			}

			private void Send(string trigger, string dialId, string[] names, object[] values)
			{
				DispatcherClient dispatcher = m_Engine.m_MainDispatcher;
				dispatcher.AddItem(DispatcherItemTypes.Contact, dialId);
				dispatcher.SetItemData(DispatcherItemTypes.Contact, dialId, names, values);
				dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, trigger, null);
			}

			public void Dial(string dialId, string customerId, string contactId, string lockId, string activityId, string destination, MediaType media,
				string queueId, string skills, string languages, string targetHandler, string description, bool ghost, int dialingMode,
				string importTag, string importSequence, string uui, string originator, string carrierId, string locationId,
				bool blackListChecked, string dialGroup, bool voicemail, string voicemailResource, float abandonProximity,
				string dialHistory, DateTime restrictedDialStartDate)
			{
				Send("Dial", dialId,
					new string[] { "CustomerId", "ContactId", "LockId", "ActivityId", "Destination", "Media", "QueueId", "Skills", "Languages",
						"TargetHandler", "Description", "Ghost", "DialingMode", "ImportTag", "ImportSequence", "UUI", "Originator", "CarrierId",
						"LocationId", "BlackListChecked", "DialGroup", "Voicemail", "VoicemailResource", "AbandonProximity", "DialHistory", "RestrictedDialStartDate" },
					new object[] { customerId, contactId, lockId, activityId, destination, media.ToString(), queueId, skills, languages,
						targetHandler, description, ghost, dialingMode, importTag, importSequence, uui, originator, carrierId,
						locationId, blackListChecked, dialGroup, voicemail, voicemailResource, abandonProximity, dialHistory, restrictedDialStartDate });
			}

			public void EnqueueDial(string dialId, string customerId, string contactId, string activityId, string destination, MediaType media,
				string queueId, string skills, string languages, string targetHandler, string description, int dialingMode,
				string importTag, string importSequence, string uui, string originator, string carrierId, string locationId,
				bool blackListChecked, string dialGroup)
			{
				Send("EnqueueDial", dialId,
					new string[] { "CustomerId", "ContactId", "ActivityId", "Destination", "Media", "QueueId", "Skills", "Languages",
						"TargetHandler", "Description", "DialingMode", "ImportTag", "ImportSequence", "UUI", "Originator", "CarrierId",
						"LocationId", "BlackListChecked", "DialGroup" },
					new object[] { customerId, contactId, activityId, destination, media.ToString(), queueId, skills, languages,
						targetHandler, description, dialingMode, importTag, importSequence, uui, originator, carrierId,
						locationId, blackListChecked, dialGroup });
			}

			public void CancelDialing(string dialId)
			{
				m_Engine.m_MainDispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, "CancelDialing", null);
			}

			/// <summary>Tells the agents that a dial for them starts: only the target when targeted, else the dialing group's.</summary>
			public void DispatchAgentInfo(DateTime dialingStart, string destination, string customerId, string description, string activityId, string[] agentIds, bool targeted)
			{
				foreach (string agentId in agentIds ?? new string[0])
					m_Engine.m_MainDispatcher.TriggerItem(DispatcherItemTypes.User, agentId, "DialingInfo",
						new object[] { dialingStart, destination, customerId, description, activityId, targeted });
			}

			public void DispatchDialingFinished(string dialId, string contactId)
			{
				m_Engine.m_MainDispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, "DialingFinished", contactId);
			}
		}
	}

	/// <summary>The dials of each activity and media: counters kept in memory.</summary>
	public class DialerStatistics
	{
		private readonly Dictionary<string, long> m_Dialed = new Dictionary<string, long>();
		private readonly Dictionary<string, long> m_Congestions = new Dictionary<string, long>();

		private static string Key(string activityId, MediaType media)
		{
			return activityId + "/" + media;
		}

		internal void Dialed(string activityId, MediaType media)
		{
			lock (this)
			{
				long count;
				m_Dialed.TryGetValue(Key(activityId, media), out count);
				m_Dialed[Key(activityId, media)] = count + 1;
			}
		}

		public void ResetCongestionsCounter(string activityId, MediaType media)
		{
			lock (this)
				m_Congestions.Remove(Key(activityId, media));
		}

		public long ActGetDialedCounter(string activityId, MediaType media)
		{
			long count;
			lock (this)
				return m_Dialed.TryGetValue(Key(activityId, media), out count) ? count : 0;
		}

		/// <summary>Nothing reports abandons, agents or answering machines to the dialer here: none are counted.</summary>
		public long ActGetAbandonsCounter(string activityId, MediaType media) { return 0; }
		public long ActGetAgentsCounter(string activityId, MediaType media) { return 0; }
		public long ActGetAnsweringMachinesCounter(string activityId, MediaType media) { return 0; }
		public int ActGetAvgDialingDuration(string activityId, MediaType media) { return 0; }

		public float ActGetAbandonRate(string activityId, MediaType media, AbandonRateMode mode)
		{
			long dialed = ActGetDialedCounter(activityId, media);
			return dialed == 0 ? 0f : ActGetAbandonsCounter(activityId, media) / (float)dialed;
		}

		public double ActGetCongestionsPercentageMovingAverage(string activityId, MediaType media)
		{
			long dialed = ActGetDialedCounter(activityId, media);
			long congestions;
			lock (this)
				m_Congestions.TryGetValue(Key(activityId, media), out congestions);
			return dialed == 0 ? 0d : congestions / (double)dialed;
		}

		/// <summary>Unknown (-1): no connection has been measured.</summary>
		public float ActGetConnectionProbability(string activityId, MediaType media)
		{
			return -1f;
		}

		public float ActGetConnectionProbability(string activityId, MediaType media, int dataSourceIndex, DateTime dialingStart, ContactDestinationType type, ContactDestinationRole role, int dialingDuration)
		{
			return -1f;
		}
	}
}
