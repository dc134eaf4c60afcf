/*
 * Runs the dialing for one activity: it takes contacts from its ActContactsManager, places their
 * dials and follows each dial by its dial id until it ends. Active dials live in m_ContactsTable
 * and ended ones move to m_DialedContactsTable, each guarded by its own ReaderWriterLock. Later
 * agent requests such as callbacks, retries, qualifications and termination look in the active
 * table first, then in the ended one. DialLocked and DialUnlocked place dials, DialingProgress
 * reacts to state reports and hands ended dials to DialingTerminated, which releases lines,
 * records the outcome and may redial. Clean pushes remarks and supervision data on its own timers
 * and prunes ended dials two or more hours old.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

using ZalriRex.Data;
using ZalriRex.Admin;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Dispatcher;

using ZalriRex.ApplicationServer.Diagnostics;
using System.Diagnostics;
using ZalriRex.Tools.Collections;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// Wraps one DialerActivity and the DialerEngine passed in; most statistics and admin lookups
	/// go to the engine, keyed by this activity's id and media.
	/// </summary>
	public class ActivityEngine : IDisposable
	{
		/// <summary>
		/// Raised for dials whose lock id is empty and lowered when they end, through
		/// DialingCounterIncrement and DialingCounterDecrement, which tolerate a null counter.
		/// </summary>
		public ZalriRex.Tools.Diagnostics.PerformanceCounter UnlockedDialingCounter;
		/// <summary>
		/// Counterpart of UnlockedDialingCounter for dials that carry a non-empty lock id.
		/// </summary>
		public ZalriRex.Tools.Diagnostics.PerformanceCounter LockedDialingCounter;
		/// <summary>
		/// Receives a value only through the LinesInUse setter; the Interlocked increment and
		/// decrement methods change m_LinesInUse alone.
		/// </summary>
		public ZalriRex.Tools.Diagnostics.PerformanceCounter LinesInUseCounter;

		int m_InitialProfit = 0;

		string m_LastDestinationDialed = string.Empty;

		/// <summary>
		/// The activity served; Id, Media, Mode, Paused and IsInbound are read from it throughout.
		/// </summary>
		DialerActivity m_MainActivity;

		DialerRules m_DialerRules;

		/// <summary>
		/// Guards m_ContactsTable. ReaderWriterLock lets a thread that holds the writer lock also
		/// take a reader lock, which is why SetDialingStarted can run inside the writer-locked
		/// sections that add a dial.
		/// </summary>
		System.Threading.ReaderWriterLock m_ContactsTableLock = new ReaderWriterLock();
		/// <summary>
		/// Guards m_DialedContactsTable, separately from the active table.
		/// </summary>
		System.Threading.ReaderWriterLock m_DialedTableLock = new ReaderWriterLock();
		/// <summary>
		/// Dials in progress keyed by dial id: added when a dial is placed, removed in
		/// DialingTerminated. SortedList.Add throws on a repeated dial id; callers swallow that, so
		/// the second contact is not tracked.
		/// </summary>
		volatile internal SortedList<string, Contact> m_ContactsTable = new SortedList<string, Contact>();
		/// <summary>
		/// Ended dials keyed by dial id, kept so late events still find their contact; a repeated
		/// dial id overwrites the entry. Clean removes entries whose DialingStart is two or more
		/// hours old.
		/// </summary>
		volatile internal SortedList<string, Contact> m_DialedContactsTable = new SortedList<string, Contact>();
		/// <summary>
		/// Lines held by this activity, changed with Interlocked so concurrent progress events do
		/// not lose updates; PostCheckForZeroLinesInUse logs when it drops below zero.
		/// </summary>
		int m_LinesInUse;
		/// <summary>
		/// Source of the contacts to dial and receiver of their statuses, qualifications and retry
		/// suggestions.
		/// </summary>
		ActContactsManager m_ContactsManager;

		
		internal DialerEngine m_Engine;
		/// <summary>
		/// Used by Clean to run the date-range exited callback check at most every five minutes;
		/// MinValue makes the first Clean run it.
		/// </summary>
		DateTime m_LastWarningCheck = DateTime.MinValue;
		/// <summary>
		/// Time of the last SupInfo dispatch in Clean; MinValue makes the first call dispatch.
		/// </summary>
		DateTime m_LastSupInfoCheck = DateTime.MinValue;
		/// <summary>
		/// Starts at construction time, so for the first 60 seconds Warning returns m_Warning,
		/// which stays null until SetWarning runs.
		/// </summary>
		DateTime m_LastWarning = DateTime.Now;
		ZalriRex.ApplicationServer.Diagnostics.IMonitoring m_Monitoring;
		string m_Warning;
		/// <summary>
		/// Set through AlertLevel, reset to 0 by CongestionsCounterReset, and sent with every
		/// remarks dispatch.
		/// </summary>
		int m_AlertLevel;
		/// <summary>
		/// The bare warning text last set, which SetWarning compares against to decide whether a
		/// repeat within 60 seconds is new.
		/// </summary>
		string m_WarningReason;

		/// <summary>
		/// Order matters: m_MainActivity must be set before LinesInUseReset, whose log reads Id
		/// from it. That log call also creates the default NullMonitoring through the Monitoring
		/// getter, so the contacts manager gets that instance rather than null. A failure binding
		/// the performance counters is only logged.
		/// </summary>
		public ActivityEngine(DialerActivity act, DBConnectionProperties connectionProperties, DialerEngine engine)
		{
			try
			{
				PerformanceCounters.DialerInstancesCounters.Bind(this, act.Id, true);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex.ToString(), "Dialer Activity");
			}
			m_Engine = engine;
			m_MainActivity = act;
			LinesInUseReset();
			m_ContactsManager = new ActContactsManager(m_MainActivity, connectionProperties, this);
			m_ContactsManager.Monitoring = m_Monitoring;
			m_DialerRules = new DialerRules(this);
		}

		/// <summary>
		/// Set by dialing-group processing from outside; Remarks reports Inactive once it is more
		/// than 60 seconds old.
		/// </summary>
		public DateTime LastDialingGroupCheck
		{
			get { return m_LastDialingGroupCheck; }
			set { m_LastDialingGroupCheck = value; }
		}

		DateTime m_LastDialingGroupCheck = DateTime.MinValue;

		/// <summary>
		/// Always records the text with the current time. A dispatch needs both notify and a
		/// warning worth repeating: after 60 quiet seconds any warning goes out, and within 60
		/// seconds only a different reason does. The window restarts on each call: X at 0 s
		/// notifies, X at 30 s does not, Y at 40 s does, and X repeated every 50 s never notifies
		/// again.
		/// </summary>
		public void SetWarning(string strWarning, bool notify)
		{
			bool bNotify = false;
			if (DateTime.Now.Subtract(m_LastWarning).TotalSeconds < 60)
				bNotify = strWarning != m_WarningReason;
			else
				bNotify = true;
			m_LastWarning = DateTime.Now;
			m_WarningReason = strWarning;
			m_Warning = string.Format("{0} at {1}", strWarning, m_LastWarning);
			// The non-short-circuit & evaluates both flags. Probability and congestion ratio are
			// scaled by 10,000,000 and truncated to int, so 0.25 is sent as 2,500,000.
			if (bNotify & notify)
				m_Engine.DispatchActivityRemarks(m_MainActivity.Id, Remarks, (int)(GetConnectionProbability() * 10000000f),	(int)(GetCongestionsPercentageMovingAverage() *10000000), AlertLevel);
		}

		public int AlertLevel
		{
			get { return m_AlertLevel; }
			set { m_AlertLevel = value; }
		}

		/// <summary>
		/// A warning stays visible for 60 seconds after the last SetWarning call, then the text
		/// reads Normal.
		/// </summary>
		public string Warning
		{
			get
			{
				if (DateTime.Now.Subtract(m_LastWarning).TotalSeconds < 60)
					return m_Warning;
				else
					return "Normal";
			}
		}

		/// <summary>
		/// Priority is Paused first, then Inactive when the last dialing group check is over 60
		/// seconds old (always so while it is still MinValue), then the current Warning.
		/// </summary>
		public string Remarks
		{
			get
			{
				if (m_MainActivity.Paused)
					return "Paused";
				if (DateTime.Now.Subtract(LastDialingGroupCheck).TotalSeconds > 60)
					return "Inactive";
				return Warning;
			}
		}

		public double ConnectionProbability
		{
			get { return GetConnectionProbability(); }
		}

		public double CongestionRatio
		{
			get { return GetCongestionsPercentageMovingAverage(); }
		}		

		/// <summary>
		/// Falls back lazily to a NullMonitoring with Debug, Error and DebugAssert levels, so the
		/// getter does not return null. The setter also hands the monitor to the contacts manager,
		/// so it needs the constructor to have created that manager.
		/// </summary>
		public ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring
		{
			get
			{
				if (m_Monitoring == null)
				{
					m_Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
					m_Monitoring.LogLevel = ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Debug | ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Error | ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.DebugAssert;
				}
				return m_Monitoring;
			}
			set
			{
				m_Monitoring = value;
				m_ContactsManager.Monitoring = value;
			}
		}

		public int LinesInUse
		{
			get { return m_LinesInUse; }
			// Any exception from the performance counter, such as a null LinesInUseCounter, is
			// ignored; the field is updated regardless.
			set
			{
				m_LinesInUse = value;
				try
				{
					LinesInUseCounter.RawValue = m_LinesInUse;
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// The post-increment count comes from Interlocked, so the log shows this thread's own
		/// result; dialId is used only in the log.
		/// </summary>
		public void LinesInUseIncrement(string dialId)
		{
			int tmpLines = System.Threading.Interlocked.Increment(ref m_LinesInUse);
			Monitoring.Log(string.Format("Locking a line (phase 2) in {0} for {1} ({2})", tmpLines, Id, dialId), "Dialer Activity");
		}

		public void LinesInUseDecrement(string dialId)
		{
			int tmpLines = System.Threading.Interlocked.Decrement(ref m_LinesInUse);
			Monitoring.Log(string.Format("Unlocking a line in {0} for {1} ({2})", tmpLines, Id, dialId), "Dialer Activity");
		}

		/// <summary>
		/// Plain assignment, not Interlocked; the constructor calls it before any dial exists.
		/// </summary>
		public void LinesInUseReset()
		{
			m_LinesInUse = 0;
			Monitoring.Log(string.Format("Lines in use counter for activity: {0} was reset", Id), "Dialer Activity");
		}

		/// <summary>
		/// Only a user with full supervisor rights on this activity may reset, and a null answer
		/// from the rights check counts as no. On success it clears the congestion statistics and
		/// the alert level, dispatches fresh remarks and returns true.
		/// </summary>
		public bool CongestionsCounterReset(string userId)
		{
			if (m_Engine.Admin.HasSupervisorFullRight(userId, m_Engine.Admin.GetActivity(Id) as AdminObject).GetValueOrDefault(false))
			{
				m_Engine.DialerStats.ResetCongestionsCounter(m_MainActivity.Id, m_MainActivity.Media);
				m_AlertLevel = 0;
				m_Engine.DispatchActivityRemarks(m_MainActivity.Id, Remarks, (int)(GetConnectionProbability() * 10000000f),	(int)(GetCongestionsPercentageMovingAverage() *10000000), AlertLevel);
				return true;
			}
			return false;
		}		

		#region Properties

		public int InitialProfit
		{
			get { return m_InitialProfit; }
			set { m_InitialProfit = value; }
		}

		public string Id
		{
			get { return m_MainActivity.Id; }
		}

		public MediaType Media
		{
			get { return m_MainActivity.Media; }
		}

		public string QueueId
		{
			get { return m_MainActivity.QueueId; }
		}

		public string Skills
		{
			get { return m_MainActivity.Skills; }
		}

		public string Languages
		{
			get { return m_MainActivity.Languages; }
		}

		public string LocationId
		{
			get { return m_MainActivity.LocationId; }
		}

		public bool ProgressiveDialingNeeded(string skillsSignature)
		{
			return m_ContactsManager.ProgressiveDialingNeeded(skillsSignature);
		}

		public ActContactsManager ContactsManager
		{
			get { return m_ContactsManager; }
			set { m_ContactsManager = value; }
		}

		/// <summary>
		/// Null when no engine was given.
		/// </summary>
		public IDialerSettings Settings
		{
			get 
			{
				if (m_Engine != null)
					return m_Engine.DialerSettings;
				return null;
			}
		}

		public bool IsInbound
		{
			get { return m_MainActivity.IsInbound; }
		}

		public bool IsActive
		{
			get { return m_MainActivity.Active; }
		}

		public bool IsPaused
		{
			get { return m_MainActivity.Paused; }
		}

		/// <summary>
		/// Fetched from the engine's admin data on every access rather than kept, so it follows
		/// admin changes.
		/// </summary>
		public ZalriRex.Admin.IActivity AdminActivity
		{
			get { return m_Engine.Admin.GetActivity(Id); }
		}

		/// <summary>
		/// Null when the activity is not found in admin data.
		/// </summary>
		public ZalriRex.Admin.Campaign AdminCampaign
		{
			get
			{
				ZalriRex.Admin.IActivity a = AdminActivity;
				if (a == null)
					return null;
				return m_Engine.Admin.GetCampaign(a.CampaignId);
			}
		}
		
		public string 	GlobalWorkflow
		{
			get { return m_Engine.Admin.GlobalWorkflow; }
		}
		
		public bool ContactProviderVerifiesBlackList
		{
			get { return m_MainActivity.ContactProviderVerifiesBlackList; }
		}

		/// <summary>
		/// Only an outbound activity with a configured provider name gets a provider. The factory
		/// comes from the domain settings and is asked for a new provider on each access.
		/// </summary>
		public ZalriRex.ApplicationServer.IBlackListProvider BlackListProvider
		{
			get
			{
				if (AdminActivity is OutboundActivity)
				{
					OutboundActivity a = (OutboundActivity)AdminActivity;
					if (a.BlackListProvider != null)
					{
						ZalriRex.ApplicationServer.IBlackListFactory blackListFactory = m_Engine.DomainSettings.Domain[ZalriRex.ApplicationServer.ApplicationServerSettings.BlackListFactory]
							as ZalriRex.ApplicationServer.IBlackListFactory;
						return blackListFactory.GetBlackListProvider(a.BlackListProvider);
					}
				}
				return null;
			}
		}
		public bool IsAbleToCheckBlackList
		{
			get { return BlackListProvider != null; }
		}

		/// <summary>
		/// Returns -1 for an empty destination or when no provider applies, otherwise the
		/// provider's result. The number is first converted from the campaign's number format to
		/// the global format when possible. An empty conversion result keeps the original number
		/// and is logged. Any exception during conversion, for example a campaign that cannot be
		/// found, is swallowed, so the unconverted number is still checked.
		/// </summary>
		public int CheckBlackList(string destination, FieldMeanings numberType, DialingMode dialMode, IList<Tuple<FieldMeanings, object>> meaningfulFields)
		{
			if (string.IsNullOrEmpty(destination))
				return -1;
			if (IsAbleToCheckBlackList)
			{
				try
				{
					ZalriRex.Admin.INumberFormatEngine campaignNumberFormat = m_Engine.Admin.GetNumberFormat(m_Engine.Admin.GetCampaign(AdminActivity.CampaignId).NumberFormat).Engine;
					if (campaignNumberFormat.CanConvertTo(ZalriRex.Admin.GlobalFormatEngine.Engine))
					{
						string tmpDest = campaignNumberFormat.ConvertTo(destination,ZalriRex.Admin.GlobalFormatEngine.Engine);
						if (!string.IsNullOrEmpty(tmpDest))
						{
							destination = tmpDest;
						}
						else
						{
							Monitoring.Log(string.Format("Impossible to convert number {0} to the blacklist format ({1} -> {2})", destination, campaignNumberFormat.Description, ZalriRex.Admin.GlobalFormatEngine.Engine.Description), "blacklist");
						}
					}
				}
				catch
				{
					
				}

				// BlackListProvider is evaluated again here, so the factory builds the provider a
				// second time.
				if (BlackListProvider != null)
					return BlackListProvider.CheckNumber(destination, numberType, null, dialMode, meaningfulFields);
			}
			return -1;
		}

		#endregion

		#region GetDialedContacts / AddContact

		/// <summary>
		/// Registers a dial already placed under dialid. DoNotDispatchDialingFinished makes
		/// DialingTerminated skip DialingFinished for it, and increment raises the line and dialing
		/// counters at once. A repeated dialid makes Add throw; the exception is swallowed, nothing
		/// after it runs, and finally still releases the lock.
		/// </summary>
		public void AddContact(string dialid, Contact ctct, bool increment)
		{
			m_ContactsTableLock.AcquireWriterLock(-1);
			try
			{
				ctct.DialId = dialid;
				ctct.DoNotDispatchDialingFinished = true;
				m_ContactsTable.Add(dialid, ctct);
				SetDialingStarted(dialid);
				if (increment)
				{
					LinesInUseIncrement(dialid);
					DialingCounterIncrement(ctct.LockId);
					ctct.State = ctct.State;
				}
			}
			catch{}
			finally
			{
				this.m_ContactsTableLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Searches active dials only and returns null when the id is unknown; GetPreviousContact
		/// does the same for ended dials.
		/// </summary>
		public Contact GetContact(string dialId)
		{
			Contact ctct = null;
			this.m_ContactsTableLock.AcquireReaderLock(-1);
			try
			{
				this.m_ContactsTable.TryGetValue(dialId, out ctct);
			}
			catch{}
			finally
			{
				this.m_ContactsTableLock.ReleaseReaderLock();
			}
			return ctct;
		}

		public Contact GetPreviousContact(string dialId)
		{
			Contact ctct = null;
			this.m_DialedTableLock.AcquireReaderLock(-1);
			try
			{
				this.m_DialedContactsTable.TryGetValue(dialId, out ctct);
			}
			catch{}
			finally
			{
				this.m_DialedTableLock.ReleaseReaderLock();
			}
			return ctct;
		}



		#endregion

		#region Stats

		public void AddDialedDestination(string destination)
		{
		}

		#endregion

		#region Properties - Stats

		/// <summary>
		/// Each statistic is read live from the engine's DialerStats for this activity id and
		/// media, with no local caching.
		/// </summary>
		public long StatAbandonsCounter
		{
			get { return m_Engine.DialerStats.ActGetAbandonsCounter(m_MainActivity.Id, m_MainActivity.Media); }
		}

		public long StatAgentsCounter
		{
			get { return m_Engine.DialerStats.ActGetAgentsCounter(m_MainActivity.Id, m_MainActivity.Media); }
		}

		public long StatAnsweringMachinesCounter
		{
			get { return m_Engine.DialerStats.ActGetAnsweringMachinesCounter(m_MainActivity.Id, m_MainActivity.Media); }
		}

		public long StatDialedCounter
		{
			get 
			{
				return m_Engine.DialerStats.ActGetDialedCounter(m_MainActivity.Id, m_MainActivity.Media);
			}
		}
		
		public int GetAvgDialingDuration()
		{
			return m_Engine.DialerStats.ActGetAvgDialingDuration(m_MainActivity.Id, m_MainActivity.Media);
		}
		

		public float GetAbandonRate(AbandonRateMode mode)
		{
			return m_Engine.DialerStats.ActGetAbandonRate(m_MainActivity.Id, m_MainActivity.Media, mode);
		}

		public double GetCongestionsPercentageMovingAverage()
		{
			return m_Engine.DialerStats.ActGetCongestionsPercentageMovingAverage(m_MainActivity.Id, m_MainActivity.Media);
		}

		public float GetConnectionProbability()
		{
			return m_Engine.DialerStats.ActGetConnectionProbability(m_MainActivity.Id, m_MainActivity.Media);
		}

		#endregion

		/// <summary>
		/// Copies the values under the reader lock and filters outside it, so the lock is held only
		/// for the copy. It keeps contacts of the dial group that carry a lock id and are
		/// Connected, Dialing or Progress. A contact that throws while checked is skipped, and any
		/// other failure returns what was collected so far.
		/// </summary>
		public List<Contact> LockedConnectedOrProgressingDetails(string dialGroup)
		{
			List<Contact> res = new List<Contact>();
			try
			{
				IList<Contact> tmp = null;
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					tmp = new List<Contact>(m_ContactsTable.Values);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}

				if (tmp != null)
				{
					for (int i = 0; i < tmp.Count; ++i)
					{
						try
						{
							if ((tmp[i].DialGroup != null) && (tmp[i].DialGroup == dialGroup) && (tmp[i].LockId != null))
							{
								if ((tmp[i].State == DialingState.Connected) || (tmp[i].State == DialingState.Dialing) || (tmp[i].State == DialingState.Progress))
								{
									res.Add(tmp[i]);
								}
							}
						}
						catch 
						{
						}
					}
				}
			}
			catch
			{
			}
			return res;
		}

		/// <summary>
		/// Same filter and snapshot as LockedConnectedOrProgressingDetails, but it returns only the
		/// count.
		/// </summary>
		public int LockedConnectedOrProgressing(string dialGroup)
		{
			int nbConnected = 0;
			try
			{
				IList<Contact> tmp = null;
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					tmp = new List<Contact>(m_ContactsTable.Values);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}

				if (tmp != null)
				{
					for (int i = 0; i < tmp.Count; ++i)
					{
						try
						{
							if ((tmp[i].DialGroup != null) && (tmp[i].DialGroup == dialGroup) && (tmp[i].LockId != null))
							{
								if ((tmp[i].State == DialingState.Connected) || (tmp[i].State == DialingState.Dialing) || (tmp[i].State == DialingState.Progress))
								{
									++nbConnected;
								}
							}
						}
						catch 
						{
						}
					}
				}
			}
			catch
			{
			}
			return nbConnected;
		}

        /// <summary>
        /// Estimates how many unlocked dials (null LockId) of the group will connect. Each
        /// Connected contact counts 1. Each Dialing or Progress contact adds its connection
        /// probability when predictTime is zero or more and the probability is non-negative, and 1
        /// otherwise. Only the sign of predictTime matters. Example: two connected plus one dialing
        /// at 0.3 gives 2.3; with predictTime -1 it gives 3.
        /// </summary>
        public float PredictedConnected(string dialGroup, int predictTime)
        {
			float nbConnected = 0;
			float prob = 0f;
			IList<Contact> tmp = null;
			m_ContactsTableLock.AcquireReaderLock(-1);
			try
			{
				tmp = new List<Contact>(m_ContactsTable.Values);
			}
			catch
			{
			}
			finally
			{
				m_ContactsTableLock.ReleaseReaderLock();
			}
			if (tmp == null)
				return 0f;

			for (int i = 0; i < tmp.Count; ++i)
			{
				try
				{
					if ((tmp[i].DialGroup != null) && (tmp[i].DialGroup == dialGroup) && (tmp[i].LockId == null))
					{
						// connected, no need to predict, just add it
						if (tmp[i].State == DialingState.Connected)
						{
							nbConnected = nbConnected + 1;
						}
						else if ((tmp[i].State == DialingState.Dialing) || (tmp[i].State == DialingState.Progress))
						{
							if (predictTime >= 0)
							{
								try
								{
									// dialingstart may not be set, which can cause an exception...
									prob = m_Engine.DialerStats.ActGetConnectionProbability(tmp[i].ActivityId, tmp[i].Media, m_MainActivity.GetContactDatasourceIndex(tmp[i].ContactListId), tmp[i].DialingStart, tmp[i].Type, tmp[i].Role, tmp[i].DialingDuration);
								}
								catch
								{
								}
								if (prob >= 0)
								{
									nbConnected = nbConnected + prob;
								}
								// otherwise, no info to use so will assume it is dialing = 1
								else
								{
									nbConnected = nbConnected + 1;
								}
							}
							// just assume any dialing & progress will connect if not predicting
							else
							{
								nbConnected = nbConnected + 1;
							}
						}
					}
				}
				catch
				{
				}
			}
			return nbConnected;

        }


		/// <summary>
		/// Cancels up to count dials of the group, walking the snapshot from the end of the order
		/// given by Contact's own comparison. The walk stops at the first contact that is not
		/// Dialing or Progress, or that has dialed for less than MinimumDurationBeforeCancel, even
		/// if contacts further on would qualify. Contacts of other groups are passed over without
		/// using up count.
		/// </summary>
		public void CancelDial(string dialGroup, int count)
		{
			Contact[] ctcts = null;
			m_ContactsTableLock.AcquireReaderLock(-1);
			try
			{
				ctcts = new Contact[m_ContactsTable.Count];
				m_ContactsTable.Values.CopyTo(ctcts, 0);
			}
			catch{}
			finally
			{
				m_ContactsTableLock.ReleaseReaderLock();
			}
			Array.Sort(ctcts);
			for (int i = ctcts.Length-1; (i >=0) && (count > 0) ; --i)
			{
				// Null slots remain if CopyTo failed after the array was sized.
				if (ctcts[i] != null)
				{
					if (((ctcts[i].State != DialingState.Dialing) && (ctcts[i].State != DialingState.Progress)) ||
						(ctcts[i].DialingDuration < m_Engine.DialerSettings.MinimumDurationBeforeCancel))
						break;
					if (ctcts[i].DialGroup == dialGroup)
					{
						ctcts[i].Cancel();
						--count;
					}
				}
			}
		}
		
		/// <summary>
		/// Tracks a search-mode dial without raising the line or dialing counters and without
		/// SetDialingStarted; DialingProgress counts search-mode lines when the dial reports
		/// Dialing. A repeated DialId is silently not added.
		/// </summary>
		public void DialSearchMode(Contact ct)
		{
			m_ContactsTableLock.AcquireWriterLock(-1);
			try
			{
				m_ContactsTable.Add(ct.DialId, ct);
			}
			catch{}
			finally
			{
				this.m_ContactsTableLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Chooses the counter by lockId: null or empty goes to the unlocked counter, anything else
		/// to the locked one. Null counters and counter errors are ignored.
		/// </summary>
		internal void DialingCounterIncrement(string lockId)
		{
			try
			{
				if (string.IsNullOrEmpty(lockId))
				{
					if (UnlockedDialingCounter != null)
						UnlockedDialingCounter.Increment();
				}
				else
				{
					if (LockedDialingCounter != null)
						LockedDialingCounter.Increment();
				}
			}
			catch{}
		}

		/// <summary>
		/// Must get the same lockId as the matching increment so the same counter is lowered.
		/// </summary>
		internal void DialingCounterDecrement(string lockId)
		{
			try
			{
				if (string.IsNullOrEmpty(lockId))
				{
					if (UnlockedDialingCounter != null)
						UnlockedDialingCounter.Decrement();
				}
				else
				{
					if (LockedDialingCounter != null)
						LockedDialingCounter.Decrement();
				}
			}
			catch{}
		}

		/// <summary>
		/// Places one dial on a locked id. The first Dial argument is true in predictive mode, in
		/// search mode, or when the contact's override asks for predictive, and in those cases
		/// lines are not counted here; DialingProgress counts them on Dialing. Returns false only
		/// when Dial gives no dial id; a failed table insert is swallowed and still returns true.
		/// </summary>
		public bool DialLocked(Contact ctct, string lockId, string currentDialId)
		{
			bool noLockWhenOffHook = false;
			if ((ctct.ContactInformation != null) && (ctct.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive))
				noLockWhenOffHook = true;
			string dialId = ctct.Dial(((m_MainActivity.Mode == DialingMode.Predictive) || ctct.SearchMode) || noLockWhenOffHook, lockId, currentDialId);
			if(dialId == null)
				return false;
			m_ContactsTableLock.AcquireWriterLock(-1);
			try
			{
				m_ContactsTable.Add(dialId, ctct);
				SetDialingStarted(dialId);
				if (m_MainActivity.Mode != DialingMode.Predictive && !ctct.SearchMode && !noLockWhenOffHook)
				{
					LinesInUseIncrement(dialId);
					DialingCounterIncrement(ctct.LockId);
				}
			}
			catch{}
			finally
			{
				this.m_ContactsTableLock.ReleaseWriterLock();
			}
			return true;
		}

		/// <summary>
		/// Returns the array unchanged without consulting lockedAgentsSkills, so contacts are
		/// dialed in the order the contacts manager gave.
		/// </summary>
		public Contact[] ReorderUsingSkills(Contact[] originalContacts, List<List<AdminDialingGroup.AdminDialingGroupSkill>> lockedAgentsSkills)
		{
			return originalContacts;
		}

		/// <summary>
		/// Dials one contact per locked id and takes ids from the front of the list as each dial
		/// succeeds. A failed Dial keeps the id for the next contact. It returns the ids left
		/// unused: ids a, b, c with two successful dials return just c.
		/// </summary>
		public string[] DialLocked(string dialGroup, string[] lockedIds, string skillSignature, List<List<AdminDialingGroup.AdminDialingGroupSkill>> lockedAgentsSkills)
		{
			Contact[] ctcts;

			List<string> lockedIdsList = new List<string>(lockedIds);
			// Preview mode dials only non-targeted callbacks. The first Dial argument is true only
			// for a predictive override, which then also skips line counting here.
			if (this.m_MainActivity.Mode == DialingMode.Preview)
			{
				ctcts = m_ContactsManager.GetNonTargetedCallbacks(lockedIdsList.Count, skillSignature);
				ctcts = ReorderUsingSkills(ctcts, lockedAgentsSkills);
				for (int i = 0; (i < ctcts.Length) && (lockedIdsList.Count > 0); ++i)
				{
					Contact tmpCt = ctcts[i];
					tmpCt.DialGroup = dialGroup;
					if (tmpCt.DialerClient == null)
						tmpCt.DialerClient = m_Engine.Client;
					string tmpId = lockedIdsList[0];
					bool noLockWhenOffHook = false;
					if ((tmpCt.ContactInformation != null) && (tmpCt.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive))
						noLockWhenOffHook = true;
					string tmpDialId = tmpCt.Dial(noLockWhenOffHook, tmpId, null);
					if (tmpDialId != null)
					{
						lockedIdsList.RemoveAt(0);
						m_ContactsTableLock.AcquireWriterLock(-1);
						try
						{
							m_ContactsTable.Add(tmpDialId, tmpCt);
							SetDialingStarted(tmpDialId);
							if (!noLockWhenOffHook)
							{
								LinesInUseIncrement(tmpDialId);
								DialingCounterIncrement(tmpCt.LockId);
							}
						}
						catch{}
						finally
						{
							this.m_ContactsTableLock.ReleaseWriterLock();
						}
					}
				}
				return lockedIdsList.ToArray();
			}
			// These modes try progressive contacts first, then fill the remaining ids from
			// GetNextContacts. Lines are not counted here in predictive or call-center mode, nor
			// for a predictive override.
			if ((this.m_MainActivity.Mode == DialingMode.Progressive) || (this.m_MainActivity.Mode == DialingMode.Predictive) || (this.m_MainActivity.Mode == DialingMode.CallCenter))
			{
				ctcts = m_ContactsManager.GetNextProgressiveContacts(lockedIdsList.Count, skillSignature);
				ctcts = ReorderUsingSkills(ctcts, lockedAgentsSkills);
				for (int i = 0; (i < ctcts.Length) && (lockedIdsList.Count > 0); ++i)
				{
					Contact tmpCt = ctcts[i];
					tmpCt.DialGroup = dialGroup;
					if (tmpCt.DialerClient == null)
						tmpCt.DialerClient = m_Engine.Client;
					string tmpId = lockedIdsList[0];
					bool noLockWhenOffHook = false;
					if ((tmpCt.ContactInformation != null) && (tmpCt.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive))
						noLockWhenOffHook = true;
					string tmpDialId = tmpCt.Dial(((this.m_MainActivity.Mode == DialingMode.Predictive) || (this.m_MainActivity.Mode == DialingMode.CallCenter)) || noLockWhenOffHook, tmpId, null);
					if (tmpDialId != null)
					{
						lockedIdsList.RemoveAt(0);
						// Also removes the first entry of lockedAgentsSkills, a list shared with
						// the caller, who sees it shrink; the second loop leaves that list alone.
						lockedAgentsSkills.RemoveAt(0);
						m_ContactsTableLock.AcquireWriterLock(-1);
						try
						{
							m_ContactsTable.Add(tmpDialId, tmpCt);
							SetDialingStarted(tmpDialId);
							if ((m_MainActivity.Mode != DialingMode.Predictive) && (m_MainActivity.Mode != DialingMode.CallCenter) && !noLockWhenOffHook)
							{
								LinesInUseIncrement(tmpDialId);
								DialingCounterIncrement(tmpCt.LockId);
							}
						}
						catch{}
						finally
						{
							this.m_ContactsTableLock.ReleaseWriterLock();
						}
					}
				}
				
				// Asks only for as many contacts as ids remain; with none left, the loop condition
				// stops at once.
				ctcts = m_ContactsManager.GetNextContacts(lockedIdsList.Count, skillSignature);
				ctcts = ReorderUsingSkills(ctcts, lockedAgentsSkills);
				for (int i = 0; (i < ctcts.Length) && (lockedIdsList.Count > 0); ++i)
				{
					Contact tmpCt = ctcts[i];
					tmpCt.DialGroup = dialGroup;
					if (tmpCt.DialerClient == null)
						tmpCt.DialerClient = m_Engine.Client;
					string tmpId = lockedIdsList[0];
					bool noLockWhenOffHook = false;
					if ((tmpCt.ContactInformation != null) && (tmpCt.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive))
						noLockWhenOffHook = true;
					string tmpDialId = tmpCt.Dial(((this.m_MainActivity.Mode == DialingMode.Predictive) || (this.m_MainActivity.Mode == DialingMode.CallCenter)) || noLockWhenOffHook, tmpId, null);
					if (tmpDialId != null)
					{
						lockedIdsList.RemoveAt(0);
						m_ContactsTableLock.AcquireWriterLock(-1);
						try
						{
							m_ContactsTable.Add(tmpDialId, tmpCt);
							SetDialingStarted(tmpDialId);
							if ((m_MainActivity.Mode != DialingMode.Predictive) && (m_MainActivity.Mode != DialingMode.CallCenter) && !noLockWhenOffHook)
							{
								LinesInUseIncrement(tmpDialId);
								// The locked id picks the counter here, so a non-empty id raises
								// LockedDialingCounter.
								DialingCounterIncrement(tmpId);
							}
						}
						catch{}
						finally
						{
							this.m_ContactsTableLock.ReleaseWriterLock();
						}
					}
				}
				
				return lockedIdsList.ToArray();
			}
			// Progressive
			ctcts = m_ContactsManager.GetNextProgressiveContacts(lockedIdsList.Count, skillSignature);
			ctcts = ReorderUsingSkills(ctcts, lockedAgentsSkills);

			for (int i = 0; (i < ctcts.Length) && (lockedIdsList.Count > 0); ++i)
			{
				Contact tmpCt = ctcts[i];
				tmpCt.DialGroup = dialGroup;
				if (tmpCt.DialerClient == null)
					tmpCt.DialerClient = m_Engine.Client;
				string tmpId = lockedIdsList[0];
				bool noLockWhenOffHook = false;
					if ((tmpCt.ContactInformation != null) && (tmpCt.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive))
						noLockWhenOffHook = true;
				string tmpDialId = tmpCt.Dial(((this.m_MainActivity.Mode == DialingMode.Predictive) || (this.m_MainActivity.Mode == DialingMode.CallCenter)) || noLockWhenOffHook, tmpId, null);
				if (tmpDialId != null)
				{
					lockedIdsList.RemoveAt(0);
					m_ContactsTableLock.AcquireWriterLock(-1);
					try
					{
						m_ContactsTable.Add(tmpDialId, tmpCt);
						SetDialingStarted(tmpDialId);
						if ((m_MainActivity.Mode != DialingMode.Predictive) && (m_MainActivity.Mode != DialingMode.CallCenter) && !noLockWhenOffHook)
						{
							LinesInUseIncrement(tmpDialId);
							DialingCounterIncrement(tmpId);
						}
					}
					catch{}
					finally
					{
						this.m_ContactsTableLock.ReleaseWriterLock();
					}
				}
			}
			
			return lockedIdsList.ToArray();
		}

		/// <summary>
		/// Dials up to toDial contacts with no lock id and returns how many requested dials were
		/// not placed. Each contact counts as placed before Dial runs: toDial 5 with three contacts
		/// returned gives 2. No SetDialingStarted is called here, and in predictive or call-center
		/// mode no lines are counted.
		/// </summary>
		public int DialUnlocked(string dialGroup, int toDial, float abandonProximity, string skillsSignature)
		{
			Contact[] ctcts = m_ContactsManager.GetNextContacts(toDial, skillsSignature);
			foreach (Contact ctct in ctcts)
			{
				if (toDial <= 0)
					break;
				ctct.AbandonProximity = abandonProximity;
				ctct.DialGroup = dialGroup;
				if (ctct.DialerClient == null)
					ctct.DialerClient = m_Engine.Client;
				--toDial;
				string dialId = ctct.Dial((this.m_MainActivity.Mode == DialingMode.Predictive) || (this.m_MainActivity.Mode == DialingMode.CallCenter));
				m_ContactsTableLock.AcquireWriterLock(-1);
				try
				{
					m_ContactsTable.Add(dialId, ctct);
					if ((m_MainActivity.Mode != DialingMode.Predictive) && (m_MainActivity.Mode != DialingMode.CallCenter))
					{
						LinesInUseIncrement(dialId);
						DialingCounterIncrement(ctct.LockId);
					}
				}
				catch{}
				finally
				{
					this.m_ContactsTableLock.ReleaseWriterLock();
				}
			}
			return toDial;
		}


		private DateTime m_LastDbActionCheck = DateTime.MinValue;

		/// <summary>
		/// Runs the contacts manager's DB action at most once per DBActionDelay seconds and returns
		/// its result. It returns null when called too early, so callers must accept null.
		/// </summary>
		public IDictionary<string, int> DBAction()
		{
			DateTime dtNow = DateTime.Now;
			if (dtNow.Subtract(m_LastDbActionCheck).TotalSeconds >= m_Engine.DialerSettings.DBActionDelay)
			{
				m_LastDbActionCheck = dtNow;

				return ContactsManager.DBAction();
			}
			return null;
		}

		/// <summary>
		/// Failures in the remarks and SupInfo dispatches are caught so later steps still run;
		/// MemoryCleanup and the date-range check are not wrapped.
		/// </summary>
		public void Clean()
		{
			m_ContactsManager.MemoryCleanup();

			DateTime dtNow = DateTime.Now;
			try
			{
				// Remarks go out on every call, unlike SupInfo and the date-range check, which
				// have their own timers.
				m_Engine.DispatchActivityRemarks(m_MainActivity.Id, Remarks, (int)(ConnectionProbability * 10000000), (int)(CongestionRatio *10000000), AlertLevel);
			}
			catch
			{
			}
			// Paused activities dispatch their SupInfo ten times less often than active ones.
			try
			{
				if (dtNow.Subtract(m_LastSupInfoCheck).TotalSeconds >= m_Engine.DialerSettings.SupInfoDelay * (m_MainActivity.Paused ? 10 : 1))
				{
					m_LastSupInfoCheck = dtNow;
					SystemDataInformation systemInfo = ContactsManager.GetSystemDataInformation();
					systemInfo.ActivityId = m_MainActivity.Id;
					systemInfo.CampaignId = m_MainActivity.CampaignId;
					m_Engine.DispatchSupInfo(systemInfo);
				}
			}
			catch(Exception ex)
			{
				Monitoring.Log(ex, "Exception dispatching DispatchSupInfo:", MonitoringLevel.Error);
			}
			
			// Run DateRange exited callback check every 5 minutes
			if (dtNow.Subtract(m_LastWarningCheck).TotalMinutes >= 5)
			{
				m_LastWarningCheck = dtNow;
				// Runs only for outbound activities, and only when the engine says the campaign
				// needs the check.
				if (!m_MainActivity.IsInbound && m_Engine.DateRangeExitedCallbackcheckNeeded(m_MainActivity.CampaignId))
					m_ContactsManager.CheckDateRangeExitedCallbacks(50);
			}

			m_DialedTableLock.AcquireWriterLock(-1);
			try
			{
				// Remove a contact from the dialed contacts table if the dialingstart was more than 2 hours ago...
				dtNow = DateTime.Now;
				// Each call is bounded to about 500 ms and starts again at index 0, so a long
				// table is pruned over several calls. The i-- after RemoveAt keeps the index on
				// the entry that shifted into the freed slot. Example: entries started 3 h, 1 h
				// and 2.5 h ago leave only the 1 h one.
				for (int i = 0; (i < m_DialedContactsTable.Count) && (DateTime.Now.Subtract(dtNow).TotalMilliseconds < 500); ++i)
				{
					if (dtNow.Subtract(m_DialedContactsTable.Values[i].DialingStart).TotalHours >= 2)
					{
						m_DialedContactsTable.RemoveAt(i--);
					}
				}
			}
			finally
			{
				this.m_DialedTableLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Timer callback for congestion retries. The state is the {contact, reason} array built in
		/// DialingProgress, and DialingTerminated with Congestion removes the dial and redials the
		/// contact.
		/// </summary>
		void RunInbackground(object data)
		{
			object[] pData = data as object[];
			DialingTerminated(pData[0] as Contact, (DialDisconnectionReason)pData[1], null);
		}

		/// <summary>
		/// Only logs when the counter has gone negative; it does not correct the value.
		/// </summary>
		private void PostCheckForZeroLinesInUse(string debugText)
		{
			if (LinesInUse < 0)
				Monitoring.Log(string.Format("Exception dispatching contact information during debugging ({0})",debugText), "Error" );
		}

		// Called in ActivityProgress
		public void DialingTerminated(Contact contact, DialDisconnectionReason reason, string relatedAgent)
		{
			// DialResult records the reason first. Each branch then removes the dial from the
			// active table, moves the contact to the ended table if it was there, and lowers
			// counters. It then either redials, returning early, or records the outcome, unlocks
			// the agent and dispatches DialingFinished. A dial id absent from the active table is
			// logged as DebugAssert with counters untouched; total and field stay 0 and null
			// unless a branch fills in the dial history.
			int total = 0;
			string field = null;

			Monitoring.Log(string.Format("{0} handleing an ending call. Reason: {1}", contact.ContactId, reason), "Dialer Activity");
			contact.DialResult(reason);
			switch (reason)
			{
				// Lines are released when progress had started, or outside predictive and search
				// mode. The dialing counter drops only when ProgressStart was set. If the contact
				// still has a destination it is redialed under the same lock id; otherwise this
				// case ends with no status recorded.
				case DialDisconnectionReason.Congestion:
					// The contact should be hung up, in this case we'll remove it from the currently
					// active dials.
					bool removed = false;
					m_ContactsTableLock.AcquireWriterLock(-1);
					try
					{
						removed = m_ContactsTable.Remove(contact.DialId);
						if (removed)
						{
							if ((contact.ProgressStart != DateTime.MaxValue) || ((m_MainActivity.Mode != DialingMode.Predictive) && !contact.SearchMode))
								LinesInUseDecrement(contact.DialId);
							try
							{
								PostCheckForZeroLinesInUse(string.Format("Decrement entered a bad state for contact {0}", contact.DialId));
							}
							catch
							{
							}
							if (contact.ProgressStart != DateTime.MaxValue)
								DialingCounterDecrement(contact.LockId);

						}
					}
					catch
					{
					}
					finally
					{
						this.m_ContactsTableLock.ReleaseWriterLock();
					}
					if (!removed)
						Monitoring.Log(string.Format("Trying to remove contact '{0}' from the dialing table had no effect!",contact.DialId), Id, MonitoringLevel.DebugAssert);
					else
					{
						m_DialedTableLock.AcquireWriterLock(-1);
						try
						{
							if (m_DialedContactsTable.ContainsKey(contact.DialId))
							{
								m_DialedContactsTable[contact.DialId] = contact;
							}
							else
							{
								m_DialedContactsTable.Add(contact.DialId, contact);
							}
						}
						catch
						{
						}
						finally
						{
							this.m_DialedTableLock.ReleaseWriterLock();
						}
					}
					contact.ResetLastDestination();
					if (contact.HasDestination)
					{
						if (contact.DialerClient == null)
							contact.DialerClient = m_Engine.Client;
						// Redials with false as the first argument whatever the mode, but counts
						// lines below only for non-predictive, non-search contacts without a
						// predictive override.
						string dialId = contact.Dial(false, contact.LockId, null);
						if (dialId != null)
						{
							m_ContactsTableLock.AcquireWriterLock(-1);
							try
							{
								m_ContactsTable.Add(dialId, contact);
								SetDialingStarted(dialId);
								if ((m_MainActivity.Mode != DialingMode.Predictive) && !contact.SearchMode && !((contact.ContactInformation != null) && (contact.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive)))
								{
									LinesInUseIncrement(dialId);
									DialingCounterIncrement(contact.LockId);
								}
							}
							catch
							{
							}
							finally
							{
								this.m_ContactsTableLock.ReleaseWriterLock();
							}
							// Returning skips status recording, because the contact goes on under
							// its new dial id.
							return;
						}
					}
					break;
				// Disconnected and Abandoned always release the line and dialing counter when the
				// dial was active. DialerRules then decides the resulting reason, destination and
				// contact id, and the dial history is stored unless that reason is Abandoned.
				case DialDisconnectionReason.Disconnected:
				case DialDisconnectionReason.Abandoned:
					// The contact should be hung up, in this case we'll remove it from the currently
					// active dials.
					removed = false;
					m_ContactsTableLock.AcquireWriterLock(-1);
					try
					{
						removed = m_ContactsTable.Remove(contact.DialId);
						// Both Disconnected and Abandoned release the line and dialing counter
						// in this branch.
						if (removed)
						{
							LinesInUseDecrement(contact.DialId);
							try
							{
								PostCheckForZeroLinesInUse(string.Format("Decrement entered a bad state for contact {0}", contact.DialId));
							}
							catch
							{
							}
							DialingCounterDecrement(contact.LockId);
						}
					}
					catch
					{
					}
					finally
					{
						this.m_ContactsTableLock.ReleaseWriterLock();
					}
					if (!removed)
						Monitoring.Log(string.Format("Trying to remove contact '{0}' from the dialing table had no effect!",contact.DialId), Id, MonitoringLevel.DebugAssert);
					else
					{
						m_DialedTableLock.AcquireWriterLock(-1);
						try
						{
							if (m_DialedContactsTable.ContainsKey(contact.DialId))
							{
								m_DialedContactsTable[contact.DialId] = contact;
							}
							else
							{
								m_DialedContactsTable.Add(contact.DialId, contact);
							}
						}
						catch
						{
						}
						finally
						{
							this.m_DialedTableLock.ReleaseWriterLock();
						}
					}

					DialerRules.DialDisconnectionDestinationPair tmpResultingAction = m_DialerRules.ContactNotReached(contact);
					reason = tmpResultingAction.DisconectReason;
					m_Engine.UnlockAgent(contact.LockId, true);
					string campaignAgentId = null;
					if (contact.ContactInformation != null)
						campaignAgentId = contact.ContactInformation.Originator; // CampaignAgentId

					if (reason != DialDisconnectionReason.Abandoned)
					{
						// total is the number of dial ids. field lists each dial as its sortable
						// timestamp and destination, all joined with semicolons, so two dials give
						// four fields. DialTimeStamps is indexed in step with DestinationsDialed.
						total += contact.DialIds.Length;
						List<string> dialInfo = new List<string>();
						for (int di = 0; di < contact.DestinationsDialed.Length; ++di)
						{
							dialInfo.Add(contact.DialTimeStamps[di].ToString("s") + ";" + contact.DestinationsDialed[di]);
						}
						field = string.Join(";", dialInfo);
					}

					m_ContactsManager.SetContactDialingStatus(contact.ContactListId, contact.ContactId, contact.ActivityId, contact.DialId, reason, tmpResultingAction.Destination, campaignAgentId, 0, 0, total, field);
					// DialingFinished is sent for each dial id of the contact with the rule's
					// contact id, unless AddContact set DoNotDispatchDialingFinished.
					foreach (string dialId2 in contact.DialIds)
					{
						if (!contact.DoNotDispatchDialingFinished)
							contact.DialerClient.DispatchDialingFinished(dialId2, tmpResultingAction.ContactId);
					}
					break;
				// Outside predictive and search mode, the dial count and history are first written
				// to the dispatcher's contact item, with errors ignored. AgentUnavailable, which
				// DialingProgress raises from the Running state, keeps its line;
				// HandleLinesInUseAfterAgent releases it when the dial later reports Ready. The
				// dialing counter is lowered for all three reasons.
				case DialDisconnectionReason.Unreached:
				case DialDisconnectionReason.MachineDetected:
				case DialDisconnectionReason.AgentUnavailable:
					// The contact should be hung up, in this case we'll remove it from the currently
					// active dials.
					removed = false;
					if ((m_MainActivity.Mode != DialingMode.Predictive) && !contact.SearchMode)
					{
						try
						{
							List<string> dialInfo = new List<string>();
							for (int di = 0; di < contact.DestinationsDialed.Length; ++di)
							{
								dialInfo.Add(contact.DialTimeStamps[di].ToString("s") + ";" + contact.DestinationsDialed[di]);
							}
							
							this.m_Engine.m_MainDispatcher.SetItemData(DispatcherItemTypes.Contact, contact.DialId, new string[] {"DialCount","DialInfo"},new object[]{contact.DialIds.Length, string.Join(";", dialInfo)});
						}
						catch
						{
						}
					}
					m_ContactsTableLock.AcquireWriterLock(-1);
					try
					{
						removed = m_ContactsTable.Remove(contact.DialId);
						if ((removed) && (reason != DialDisconnectionReason.AgentUnavailable))
						{
							LinesInUseDecrement(contact.DialId);
							try
							{
								PostCheckForZeroLinesInUse(string.Format("Decrement entered a bad state with reason {0} for contact {1}", reason, contact.DialId));
							}
							catch
							{
							}
						}
						if (removed)
							DialingCounterDecrement(contact.LockId);
					}
					catch
					{
					}
					finally
					{
						this.m_ContactsTableLock.ReleaseWriterLock();
					}
					if (!removed)
						Monitoring.Log(string.Format("Trying to remove contact '{0}' from the dialing table had no effect!",contact.DialId), Id, MonitoringLevel.DebugAssert);
					else
					{
						m_DialedTableLock.AcquireWriterLock(-1);
						try
						{
							if (m_DialedContactsTable.ContainsKey(contact.DialId))
							{
								m_DialedContactsTable[contact.DialId] = contact;
							}
							else
							{
								m_DialedContactsTable.Add(contact.DialId, contact);
							}
						}
						catch
						{
						}
						finally
						{
							this.m_DialedTableLock.ReleaseWriterLock();
						}
					}
					// For Unreached the rules run but their result is not used. The other two
					// reasons mark the contact do-not-retry with a specific state, and
					// AgentUnavailable names the related agent.
					if (reason == DialDisconnectionReason.Unreached)
						m_DialerRules.ContactNotReached(contact);
					else if (reason == DialDisconnectionReason.AgentUnavailable)
						SuggestDoNotRetry(contact.ContactListId, contact.ContactId, contact.DialId, ContactState.Invalid_AgentUnavailable, relatedAgent, true);
					else if (reason == DialDisconnectionReason.MachineDetected)
						SuggestDoNotRetry(contact.ContactListId, contact.ContactId, contact.DialId, ContactState.Invalid_MachineDetected, null, true);
					// The second argument of the agent unlock is true only for Unreached.
					m_Engine.UnlockAgent(contact.LockId, reason == DialDisconnectionReason.Unreached);

					// Contact.Destination would result in the last destination dialled, not necessarily the destination that was dialled when the dial ended (destinationdialled)
					string[] destDialled = contact.DestinationsDialed;
					string legDestination = null;
					try
					{
						if (destDialled.Length > 0)
							legDestination = destDialled[destDialled.Length - 1];
					}
					catch
					{
					}
					campaignAgentId = null;
					if (contact.ContactInformation != null)
						campaignAgentId = contact.ContactInformation.Originator; // CampaignAgentId
					// Uses the last dialed destination, falling back to contact.Destination. The
					// two 1 arguments are passed only for AgentUnavailable. Total 0 and a null
					// history go here because the history went to the dispatcher item above.
					m_ContactsManager.SetContactDialingStatus(contact.ContactListId, contact.ContactId, contact.ActivityId, contact.DialId, reason, legDestination == null ? contact.Destination : legDestination, campaignAgentId, reason == DialDisconnectionReason.AgentUnavailable ? 1 : 0, reason == DialDisconnectionReason.AgentUnavailable ? 1 : 0, 0, null);
					foreach (string dialId2 in contact.DialIds)
					{
						if (!contact.DoNotDispatchDialingFinished)
							contact.DialerClient.DispatchDialingFinished(dialId2, contact.DialId);
					}
					break;
				// Every other reason, including CongestionGiveUp from DialingProgress, releases
				// counters by the Congestion case rules. A contact that is neither a callback nor
				// cancelled has its TargetDestination cleared. Outside search and predictive mode,
				// with DialAttempsRules 0, it is redialed at once on its next destination,
				// returning early. Otherwise DialerRules decides the result and the agent is
				// unlocked after DialingFinished.
				default:
					removed = false;
					m_ContactsTableLock.AcquireWriterLock(-1);
					try
					{
						removed = m_ContactsTable.Remove(contact.DialId);
						if (removed)
						{
							if ((contact.ProgressStart != DateTime.MaxValue) || ((m_MainActivity.Mode != DialingMode.Predictive) && !contact.SearchMode))
							{
								LinesInUseDecrement(contact.DialId);
							}
							try
							{
								PostCheckForZeroLinesInUse(string.Format("Decrement entered a bad state with reason {0} for contact {1}", reason, contact.DialId));
							}
							catch
							{
							}
							if (contact.ProgressStart != DateTime.MaxValue)
								DialingCounterDecrement(contact.LockId);
						}
					}
					catch
					{
					}
					finally
					{
						this.m_ContactsTableLock.ReleaseWriterLock();
					}
					if (!removed)
						Monitoring.Log(string.Format("Trying to remove contact '{0}' from the dialing table had no effect!",contact.DialId), Id, MonitoringLevel.DebugAssert);
					else
					{
						m_DialedTableLock.AcquireWriterLock(-1);
						try
						{
							if (m_DialedContactsTable.ContainsKey(contact.DialId))
							{
								m_DialedContactsTable[contact.DialId] = contact;
							}
							else
							{
								m_DialedContactsTable.Add(contact.DialId, contact);
							}
						}
						catch
						{
						}
						finally
						{
							this.m_DialedTableLock.ReleaseWriterLock();
						}
					}
					if ((!contact.ContactReasonIsCallback) && (!contact.Cancelled))
					{
						if (contact.ContactInformation != null)
							contact.ContactInformation.TargetDestination = null;
						if (contact.HasDestination && (!contact.SearchMode && m_MainActivity.Mode != DialingMode.Predictive) && (m_MainActivity.DialAttempsRules == 0))
						{
							contact.State = DialingState.Ready;
							if (contact.DialerClient == null)
								contact.DialerClient = m_Engine.Client;
							string dialId2 = contact.Dial(false, contact.LockId, null);
							if (dialId2 != null)
							{
								m_ContactsTableLock.AcquireWriterLock(-1);
								try
								{
									m_ContactsTable.Add(dialId2, contact);
									SetDialingStarted(dialId2);
									if ((m_MainActivity.Mode != DialingMode.Predictive) && !contact.SearchMode && !((contact.ContactInformation != null) && (contact.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive)))
									{
										LinesInUseIncrement(dialId2);
										DialingCounterIncrement(contact.LockId);
									}
								}
								catch
								{
								}
								finally
								{
									this.m_ContactsTableLock.ReleaseWriterLock();
								}
								return;
							}
						}
					}
					
					tmpResultingAction = m_DialerRules.ContactNotReached(contact);
					reason = tmpResultingAction.DisconectReason;
					campaignAgentId = null;
					if (contact.ContactInformation != null)
						campaignAgentId = contact.ContactInformation.Originator; // CampaignAgentId
					
					// History is recorded only for results other than Abandoned and
					// AgentUnavailable, and only outside predictive and search mode.
					if ((reason != DialDisconnectionReason.Abandoned) && (m_MainActivity.Mode != DialingMode.Predictive) && !contact.SearchMode && (reason != DialDisconnectionReason.AgentUnavailable))
					{
						total += contact.DialIds.Length;
						List<string> dialInfo = new List<string>();
						for (int di = 0; di < contact.DestinationsDialed.Length; ++di)
						{
							dialInfo.Add(contact.DialTimeStamps[di].ToString("s") + ";" + contact.DestinationsDialed[di]);
						}
						field = string.Join(";", dialInfo);
					}
					m_ContactsManager.SetContactDialingStatus(contact.ContactListId, contact.ContactId, contact.ActivityId, contact.DialId, reason, tmpResultingAction.Destination, campaignAgentId, 0, 0, total, field);
					foreach (string dialId2 in contact.DialIds)
					{
						if (!contact.DoNotDispatchDialingFinished)
							contact.DialerClient.DispatchDialingFinished(dialId2, tmpResultingAction.ContactId);
					}
					m_Engine.UnlockAgent(contact.LockId, true);
					break;
			}
		}

		#region DialingProgress methods

		/// <summary>
		/// Handles state reports for active dials; reports for unknown dial ids are only logged as
		/// warnings. The reporting client replaces the contact's DialerClient before anything else
		/// happens.
		/// </summary>
		public void DialingProgress(string dialId, DialerEngine.DialerClient client, DialingState state, DialDisconnectionReason reason, string relatedAgent)
		{
			Contact ctct = null;
			m_ContactsTableLock.AcquireReaderLock(-1);
			try
			{
				m_ContactsTable.TryGetValue(dialId, out ctct);
			}
			catch
			{
			}
			finally
			{
				m_ContactsTableLock.ReleaseReaderLock();
			}
			if (ctct != null)
			{
				ctct.DialerClient = client;
				switch (state)
				{
					// Ready ends the dial. A Connected call ending for any reason but Busy counts
					// as Disconnected, and a Running contact is left to
					// HandleLinesInUseAfterAgent. Congestion schedules a retry; any other reason
					// ends the dial with that reason.
					case DialingState.Ready:
						if ((ctct.State == DialingState.Connected) && (reason != DialDisconnectionReason.Busy))
						{
							DialingTerminated(ctct, DialDisconnectionReason.Disconnected, null);
							return;
						}
						if (ctct.State == DialingState.Running)
							// Running state will have been managed by
							// HandleLinesInUseAfterAgent, skip it...
							break;
						if (reason == DialDisconnectionReason.Congestion)
						{
							// A congested dial stays in the active table until its timer fires.
							// Reaching MaxConsecutiveCongestions ends it as CongestionGiveUp,
							// handled in DialingTerminated's default branch: with a maximum of 3,
							// the third congestion gives up.
							ctct.CongestionCount += 1;
							if (ctct.CongestionCount >= Settings.MaxConsecutiveCongestions)
							{
								DialingTerminated(ctct, DialDisconnectionReason.CongestionGiveUp, null);
								return;
							}
							Monitoring.Log(string.Format("Exception received and delay started: {0} (Attempts: {1})", ctct.DialId, ctct.CongestionCount), "Dialer Activity", MonitoringLevel.Debug);
							if (Settings.CongestionDelayDeviation <= 0)
							{
								AsyncExecutionTimer.Global.Add(null, new object[]
								{
									ctct,
									reason
								}, Settings.CongestionDelay, new AsyncExecutionTimeoutDelegate(RunInbackground));
							}
							else
							{
								// Random.Next excludes its upper bound, so a delay of 10000 with
								// deviation 2000 waits 8000 to 11999; a negative result is clamped
								// to 0.
								Random rnd = new Random();
								int delay = rnd.Next(Settings.CongestionDelay - Settings.CongestionDelayDeviation, Settings.CongestionDelay + Settings.CongestionDelayDeviation);
								if (delay < 0)
									delay = 0;
								AsyncExecutionTimer.Global.Add(null, new object[]
								{
									ctct,
									reason
								}, delay, new AsyncExecutionTimeoutDelegate(RunInbackground));
							}
							break;
						}
						else
						{
							DialingTerminated(ctct, reason, null);
							return;
						}
					case DialingState.Dialing:
						ctct.State = DialingState.Dialing;
						// in predictive or search mode, lines were not counted when the dial was placed,
						// count them now that the dial is running
						if ((!IsInbound) && ((AdminActivity as OutboundActivity).Mode == DialingMode.Predictive || ctct.SearchMode || ((ctct.ContactInformation != null) && (ctct.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive))))
						{
							LinesInUseIncrement(ctct.DialId);
							DialingCounterIncrement(ctct.LockId);
						}
						break;
					case DialingState.Connected:
						ctct.State = DialingState.Connected;
						break;
					case DialingState.Progress:
						ctct.State = DialingState.Progress;
						break;
					// Running ends the dial as AgentUnavailable with the related agent, which
					// leaves its line counted until HandleLinesInUseAfterAgent.
					case DialingState.Running:
						ctct.State = DialingState.Running;
						DialingTerminated(ctct, DialDisconnectionReason.AgentUnavailable, relatedAgent);
						break;
				}
			}
			else
				Monitoring.Log(string.Format("Receiving progress information for a dial not handled by the dialer: '{0}'",dialId), "Dialer Activity", MonitoringLevel.Warning);
		}

		/// <summary>
		/// Releases the line of a dial that DialingTerminated moved to the ended table while
		/// Running. On a Ready report the line is lowered once and the contact set Ready, so a
		/// second Ready finds it no longer Running and does nothing. Other states are ignored, and
		/// unknown dial ids are logged.
		/// </summary>
		public void HandleLinesInUseAfterAgent(string dialId, DialerEngine.DialerClient client, DialingState state, DialDisconnectionReason reason, string relatedAgent)
		{
			Contact ctct = null;
			m_DialedTableLock.AcquireReaderLock(-1);
			try
			{
				m_DialedContactsTable.TryGetValue(dialId, out ctct);
			}
			catch
			{
			}
			finally
			{
				m_DialedTableLock.ReleaseReaderLock();
			}
			if (ctct != null)
			{
				if ((state == DialingState.Ready) && (ctct.State == DialingState.Running))
				{
					// We need to lock the table since we're going to manipulate
					// linesinuse
					m_ContactsTableLock.AcquireWriterLock(-1);
					try
					{
						LinesInUseDecrement(ctct.DialId);
						try
						{
							PostCheckForZeroLinesInUse(string.Format("Decrement entered a bad state for contact {0}", ctct.DialId));
						}
						catch
						{
						}
						ctct.State = DialingState.Ready;
					}
					catch
					{
					}
					finally
					{
						this.m_ContactsTableLock.ReleaseWriterLock();
					}
				}
			}
			else
				Monitoring.Log(string.Format("Receiving progress information for a dial not handled by the dialer: '{0}'",dialId), "Dialer Activity", MonitoringLevel.Warning);
		}

		#endregion

		/// <summary>
		/// Looks in the active table, then the ended one, so a qualification given after the call
		/// ended still reaches the contacts manager; the id is also kept on the contact. Unknown
		/// dial ids are ignored.
		/// </summary>
		public void ContactQualificationGiven(string dialId, string qualifiactionId, bool argued, int positive, bool exportable)
		{
			Contact ctct = null;
			m_ContactsTableLock.AcquireReaderLock(-1);
			try
			{
				m_ContactsTable.TryGetValue(dialId, out ctct);
			}
			catch
			{
			}
			finally
			{
				m_ContactsTableLock.ReleaseReaderLock();
			}
			if (ctct == null)
			{
				m_DialedTableLock.AcquireReaderLock(-1);
				try
				{
					m_DialedContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_DialedTableLock.ReleaseReaderLock();
				}
			}
			if (ctct != null)
			{
				ctct.Qualification = qualifiactionId;
				m_ContactsManager.SetContactQualification(ctct.ContactListId, ctct.ContactId, qualifiactionId, argued, positive, exportable);
			}
		}

		/// <summary>
		/// The return inside try still runs finally, which releases the lock; the result is false
		/// when the id is absent or the lookup throws.
		/// </summary>
		public bool Handles(string dialId)
		{
			m_ContactsTableLock.AcquireReaderLock(-1);
			try
			{
				return m_ContactsTable.ContainsKey(dialId);
			}
			catch
			{
			}
			finally
			{
				m_ContactsTableLock.ReleaseReaderLock();
			}
			return false;
		}

		/// <summary>
		/// Finds ended dials only, and only until Clean prunes them two hours after DialingStart.
		/// </summary>
		public bool WasHandling(string dialId)
		{
			m_DialedTableLock.AcquireReaderLock(-1);
			try
			{
				return m_DialedContactsTable.ContainsKey(dialId);
			}
			catch
			{
			}
			finally
			{
				m_DialedTableLock.ReleaseReaderLock();
			}
			return false;
		}

		/// <summary>
		/// Resolves the contact list's data source index through the activity before passing the
		/// dial data to the engine.
		/// </summary>
		public void AddDialData(string dialId, string contactId, string contactListId, ContactDestinationRole role, ContactDestinationType type)
		{
			m_Engine.AddDialData(dialId, contactId, m_MainActivity.GetContactDatasourceIndex(contactListId), contactListId, Id, role, type, this.Media);
		}

		/// <summary>
		/// The activity is updated first, so the contacts manager receives it with the new
		/// settings.
		/// </summary>
		public void Update(ZalriRex.Admin.IActivity act)
		{
			m_MainActivity.Update(act);
			m_ContactsManager.Update(m_MainActivity);
		}

		/// <summary>
		/// Falls back to this activity's Id when the admin lookup throws, for example when
		/// AdminActivity returns null.
		/// </summary>
		public string BestCallbackActivity
		{
			get
			{
				try
				{
					return this.AdminActivity.BestCallbackActivity;
				}
				catch
				{
				}
				return Id;
			}
		}

        /// <summary>
        /// True only for inbound activities whose CallbackActivityId has non-whitespace content;
        /// the Trim check rules out a whitespace-only id.
        /// </summary>
        public bool HasCallbackActivityIdForced
        {
            get
            {
                return m_MainActivity.IsInbound && !String.IsNullOrEmpty(m_MainActivity.CallbackActivityId) && m_MainActivity.CallbackActivityId.Trim().Length > 0;
            }
        }

		/// <summary>
		/// Inbound requests skip the table lookup and go by internalId with a null contact list id.
		/// Without an explicit activityChange but with a forced callback activity, that activity is
		/// both target and previous activity; otherwise activityChange is the target and this
		/// activity the previous one.
		/// </summary>
		public void ContactCallbackRequested(string dialId, string internalId, bool ignoreMaxDialAttempts, string agentId, string targetAgentId, string targetDestination, DateTime startDate, DateTime endDate, int dialingModeOverride, string activityChange, bool increaseDialed, string locationId, string voicemail, string voicemailResource, string uui, bool immediateLock)
		{
			Contact ctct = null;
			if (m_MainActivity.IsInbound)
			{
                if (string.IsNullOrEmpty(activityChange) && HasCallbackActivityIdForced)
                {
                    m_ContactsManager.SuggestCallback(null, internalId, dialId, agentId, targetAgentId, m_MainActivity.CallbackActivityId, m_MainActivity.CallbackActivityId, targetDestination, startDate, endDate, 
                        dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);
                    if (immediateLock)
                        m_ContactsManager.LockContact(null, internalId);
                }
                else
                {
					m_ContactsManager.SuggestCallback(null, internalId, dialId, agentId, targetAgentId, activityChange, m_MainActivity.Id, targetDestination, startDate, endDate, 
                        dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);
                    if (immediateLock)
                        m_ContactsManager.LockContact(null, internalId);
                }
			}
			else
			{
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					m_ContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}
				if (ctct == null)
				{
					m_DialedTableLock.AcquireReaderLock(-1);
					try
					{
						m_DialedContactsTable.TryGetValue(dialId, out ctct);
					}
					catch
					{
					}
					finally
					{
						m_DialedTableLock.ReleaseReaderLock();
					}
				}
				// On the outbound path an unknown dial id does nothing. If this attempt would
				// reach the callback rule's MaxDialAttempts, the contact is marked
				// Invalid_MaxDialAttempts instead: with a limit of 3 and TotalDialed 2, 3 <= 3, so
				// no callback is set. ignoreMaxDialAttempts or a limit of 0 skips the check.
				if (ctct != null)
				{
					Admin.OutboundActivity tmpActiv = this.AdminActivity as Admin.OutboundActivity;
					if ((!ignoreMaxDialAttempts) && (tmpActiv != null) && (tmpActiv.CallbackRule != null) && (tmpActiv.CallbackRule.MaxDialAttempts > 0) && (tmpActiv.CallbackRule.MaxDialAttempts <= ctct.ContactInformation.TotalDialed + 1))
					{
						m_ContactsManager.SuggestDoNotRetry(ctct.ContactListId, ctct.ContactId, dialId, ContactState.Invalid_MaxDialAttempts, agentId, increaseDialed);
						return;
					}
					m_ContactsManager.SuggestCallback(ctct.ContactListId, ctct.ContactId, dialId, agentId, targetAgentId, activityChange, null, targetDestination, startDate, endDate, 
                        dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);
                    // Here too the lock uses internalId with a null contact list id.
                    if (immediateLock)
                        m_ContactsManager.LockContact(null, internalId);
                }
           }
		}

		/// <summary>
		/// Same inbound split, lookup and max-attempt rule as ContactCallbackRequested, ending in
		/// SuggestRetryAt.
		/// </summary>
		public void ContactRetryAtRequested(string dialId, string internalId, bool ignoreMaxDialAttempts, ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
		{
			Contact ctct = null;
			if (m_MainActivity.IsInbound)
			{
				m_ContactsManager.SuggestRetryAt(null, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
			}
			else
			{
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					m_ContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}
				if (ctct == null)
				{
					m_DialedTableLock.AcquireReaderLock(-1);
					try
					{
						m_DialedContactsTable.TryGetValue(dialId, out ctct);
					}
					catch
					{
					}
					finally
					{
						m_DialedTableLock.ReleaseReaderLock();
					}
				}
				if (ctct != null)
				{
					Admin.OutboundActivity tmpActiv = this.AdminActivity as Admin.OutboundActivity;
					if ((!ignoreMaxDialAttempts) && (tmpActiv != null) && (tmpActiv.CallbackRule != null) && (tmpActiv.CallbackRule.MaxDialAttempts > 0) && (tmpActiv.CallbackRule.MaxDialAttempts <= ctct.ContactInformation.TotalDialed + 1))
					{
						m_ContactsManager.SuggestDoNotRetry(ctct.ContactListId, ctct.ContactId, dialId, ContactState.Invalid_MaxDialAttempts, agentId, increaseDialed);
						return;
					}
					m_ContactsManager.SuggestRetryAt(ctct.ContactListId, ctct.ContactId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
				}
			}
		}

		/// <summary>
		/// Same pattern as ContactRetryAtRequested, ending in SuggestRetryNotBefore.
		/// </summary>
		public void ContactRetryNotBeforeRequested(string dialId, string internalId, bool ignoreMaxDialAttempts, ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
		{
			Contact ctct = null;
			if (m_MainActivity.IsInbound)
			{
				m_ContactsManager.SuggestRetryNotBefore(null, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
			}
			else
			{
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					m_ContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}
				if (ctct == null)
				{
					m_DialedTableLock.AcquireReaderLock(-1);
					try
					{
						m_DialedContactsTable.TryGetValue(dialId, out ctct);
					}
					catch
					{
					}
					finally
					{
						m_DialedTableLock.ReleaseReaderLock();
					}
				}
				if (ctct != null)
				{
					Admin.OutboundActivity tmpActiv = this.AdminActivity as Admin.OutboundActivity;
					if ((!ignoreMaxDialAttempts) && (tmpActiv != null) && (tmpActiv.CallbackRule != null) && (tmpActiv.CallbackRule.MaxDialAttempts > 0) && (tmpActiv.CallbackRule.MaxDialAttempts <= ctct.ContactInformation.TotalDialed + 1))
					{
						m_ContactsManager.SuggestDoNotRetry(ctct.ContactListId, ctct.ContactId, dialId, ContactState.Invalid_MaxDialAttempts, agentId, increaseDialed);
						return;
					}
					m_ContactsManager.SuggestRetryNotBefore(ctct.ContactListId, ctct.ContactId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
				}
			}
		}

		/// <summary>
		/// No max-attempt check: once the contact is found, do-not-retry is applied directly with
		/// the given state.
		/// </summary>
		public void ContactDoNotRetryRequested(string dialId, string internalId, ContactState state, string agentId, bool increaseDialed)
		{
			Contact ctct = null;
			if (m_MainActivity.IsInbound)
			{
				m_ContactsManager.SuggestDoNotRetry(null, internalId, dialId, state, agentId, increaseDialed);
			}
			else
			{
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					m_ContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}
				if (ctct == null)
				{
					m_DialedTableLock.AcquireReaderLock(-1);
					try
					{
						m_DialedContactsTable.TryGetValue(dialId, out ctct);
					}
					catch
					{
					}
					finally
					{
						m_DialedTableLock.ReleaseReaderLock();
					}
				}
				if (ctct != null)
				{
					m_ContactsManager.SuggestDoNotRetry(ctct.ContactListId, ctct.ContactId, dialId, state, agentId, increaseDialed);
				}
			}
		}

		/// <summary>
		/// Applies the max-attempt rule of ContactCallbackRequested, but the resulting do-not-retry
		/// is credited to handler and passes false for increaseDialed.
		/// </summary>
		public void ContactActivityChangeRequested(string dialId, string internalId, bool ignoreMaxDialAttempts, string newActivityId, ContactState state, string handlerActivity, string handler)
		{
			Contact ctct = null;
			if (m_MainActivity.IsInbound)
			{
				m_ContactsManager.ActivityChange(null, internalId, dialId, newActivityId, state, handlerActivity, handler);
			}
			else
			{
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					m_ContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}
				if (ctct == null)
				{
					m_DialedTableLock.AcquireReaderLock(-1);
					try
					{
						m_DialedContactsTable.TryGetValue(dialId, out ctct);
					}
					catch
					{
					}
					finally
					{
						m_DialedTableLock.ReleaseReaderLock();
					}
				}
				if (ctct != null)
				{
					Admin.OutboundActivity tmpActiv = this.AdminActivity as Admin.OutboundActivity;
					if ((!ignoreMaxDialAttempts) && (tmpActiv != null) && (tmpActiv.CallbackRule != null) && (tmpActiv.CallbackRule.MaxDialAttempts > 0) && (tmpActiv.CallbackRule.MaxDialAttempts <= ctct.ContactInformation.TotalDialed + 1))
					{
						m_ContactsManager.SuggestDoNotRetry(ctct.ContactListId, ctct.ContactId, dialId, ContactState.Invalid_MaxDialAttempts, handler, false);
						return;
					}
					m_ContactsManager.ActivityChange(ctct.ContactListId, ctct.ContactId, dialId, newActivityId, state, handlerActivity, handler);
				}
			}
		}


		/// <summary>
		/// Logs that the contact is not matched to a handled dial, then forwards the request with
		/// the UUI the engine holds for dialId.
		/// </summary>
		public void SuggestCallback(string contactListId, string internalId, string dialId, string agentId, string targetAgentId, string targetActivityId, string previousActivityId, string targetDestination, DateTime startDate, DateTime endDate, 
            int dialingModeOverride, string activityChange, bool increaseDialed, string voicemail, string voicemailResource)
		{
			Monitoring.Log(string.Format("Agent Selected a call back time on a contact that isn't handled or has no relation to this contact: {0} (requested to set targetAgent to {1}, dialid = '{2}')", internalId, targetAgentId, dialId), "Dialer Activity" );
			m_ContactsManager.SuggestCallback(contactListId, internalId, dialId, agentId, targetAgentId, targetActivityId, previousActivityId, targetDestination, startDate, endDate, 
                dialingModeOverride, increaseDialed, voicemail, voicemailResource, m_Engine.GetUUI(dialId));
		}

		/// <summary>
		/// Like the two below, logs and forwards its arguments unchanged. SuggestDoNotRetry is also
		/// called from DialingTerminated, so those calls write this log line too.
		/// </summary>
		public void SuggestRetryAt(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
		{
			Monitoring.Log(string.Format("Agent Selected a retry at time on a contact that isn't handled or has no relation to this contact: {0} (dialid = '{1}')", internalId, dialId), "Dialer Activity" );
			m_ContactsManager.SuggestRetryAt(contactListId, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
		}

		public void SuggestRetryNotBefore(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
		{
			Monitoring.Log(string.Format("Agent Selected a retry not before time on a contact that isn't handled or has no relation to this contact: {0} (dialid = '{1}')", internalId, dialId), "Dialer Activity" );
			m_ContactsManager.SuggestRetryNotBefore(contactListId, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
		}

		public void SuggestDoNotRetry(string contactListId, string internalId, string dialId, ContactState state, string agentId, bool increaseDialed)
		{
			Monitoring.Log(string.Format("Agent Selected a do not retry time on a contact that isn't handled or has no relation to this contact: {0} (dialid = '{1}')", internalId, dialId), "Dialer Activity" );
			m_ContactsManager.SuggestDoNotRetry(contactListId, internalId, dialId, state, agentId, increaseDialed);
		}

		public void UnlockContact(string contactListId, string internalId)
		{
			m_ContactsManager.UnlockContact(contactListId, internalId);
		}

		/// <summary>
		/// Looks in the active table, then the ended one, and tells the contacts manager the
		/// dialing started; unknown ids do nothing. The nested reader lock is allowed when called
		/// from inside a writer-locked add section.
		/// </summary>
		public void SetDialingStarted(string dialId)
		{
			Contact contact = null;
			m_ContactsTableLock.AcquireReaderLock(-1);
			try
			{
				m_ContactsTable.TryGetValue(dialId, out contact);
			}
			catch
			{
			}
			finally
			{
				m_ContactsTableLock.ReleaseReaderLock();
			}
			if (contact == null)
			{
				m_DialedTableLock.AcquireReaderLock(-1);
				try
				{
					m_DialedContactsTable.TryGetValue(dialId, out contact);
				}
				catch
				{
				}
				finally
				{
					m_DialedTableLock.ReleaseReaderLock();
				}
			}
			if (contact != null)
				m_ContactsManager.SetDialingStarted(contact.ContactListId, contact.ContactId);
		}

		/// <summary>
		/// A CallbackAction item stored on the dispatcher contact can trigger a follow-up. With at
		/// least two entries, the first names the action (BlackList, DoNotRetry, RetryAt,
		/// RetryNotBefore or Callback) and the rest go to the matching engine handler; any other
		/// name or a shorter array runs nothing. Both branches then mark the contact terminated,
		/// found in the active or ended table.
		/// </summary>
		public void SetContactTerminated(string dialId, string agentId)
		{
			object[] callbackInfo = this.m_Engine.m_MainDispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, "CallbackAction") as object[];
			if (callbackInfo != null)
			{
				if (callbackInfo != null)
				{
					if (callbackInfo.Length > 1)
					{
						string callbackResult = callbackInfo[0] as string;

						if (callbackResult == "BlackList")
						{
							this.m_Engine.OnContactBlackListRequested(DispatcherItemTypes.Contact, dialId, callbackResult, callbackInfo.Skip(1).ToArray());
						}
						else if (callbackResult == "DoNotRetry")
						{
							this.m_Engine.OnContactDoNotRetryRequested(DispatcherItemTypes.Contact, dialId, callbackResult, callbackInfo.Skip(1).ToArray());
						}
						else if (callbackResult == "RetryAt")
						{
							this.m_Engine.OnContactRetryAtRequested(DispatcherItemTypes.Contact, dialId, callbackResult, callbackInfo.Skip(1).ToArray());
						}
						else if (callbackResult == "RetryNotBefore")
						{
							this.m_Engine.OnContactRetryNotBeforeRequested(DispatcherItemTypes.Contact, dialId, callbackResult, callbackInfo.Skip(1).ToArray());
						}
						else if (callbackResult == "Callback")
						{
							this.m_Engine.OnContactCallbackRequested(DispatcherItemTypes.Contact, dialId, callbackResult, callbackInfo.Skip(1).ToArray());
						}
					}
                }


				Contact ctct = null;
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					m_ContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}
				if (ctct == null)
				{
					m_DialedTableLock.AcquireReaderLock(-1);
					try
					{
						m_DialedContactsTable.TryGetValue(dialId, out ctct);
					}
					catch
					{
					}
					finally
					{
						m_DialedTableLock.ReleaseReaderLock();
					}
				}
				if (ctct != null)
				{
					m_ContactsManager.SetContactTerminated(ctct.ContactListId, ctct.ContactId, agentId);
				}
			}
			else
			{
				Contact ctct = null;
				m_ContactsTableLock.AcquireReaderLock(-1);
				try
				{
					m_ContactsTable.TryGetValue(dialId, out ctct);
				}
				catch
				{
				}
				finally
				{
					m_ContactsTableLock.ReleaseReaderLock();
				}
				if (ctct == null)
				{
					m_DialedTableLock.AcquireReaderLock(-1);
					try
					{
						m_DialedContactsTable.TryGetValue(dialId, out ctct);
					}
					catch
					{
					}
					finally
					{
						m_DialedTableLock.ReleaseReaderLock();
					}
				}
				if (ctct != null)
				{
					m_ContactsManager.SetContactTerminated(ctct.ContactListId, ctct.ContactId, agentId);
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Disposes only the activity and ignores its errors; the contacts manager and the tables
		/// are left as they are.
		/// </summary>
		public void Dispose()
		{
			try
			{
				m_MainActivity.Dispose();
			}
			catch
			{
			}
		}

		#endregion
	}
}
