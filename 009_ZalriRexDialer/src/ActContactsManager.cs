/*
 * Stands between the dialer's activity engine and the contacts sources of one activity. The Get*
 * methods go through Fetch, which walks the sources in order and wraps each ContactInformation as
 * a Contact stamped with its source's id. The write-back methods later use that id to find the
 * same source and pass the outcome on. Only sources implementing IContactsDataSource5 take part:
 * other sources are ignored when fetching, and logged and skipped when results are written back.
 * Update swaps the activity, and every later call reads its sources, media and id afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// The contacts of one activity: fetches them from the activity's contacts sources (best expected profit first),
	/// makes them dialer contacts, and writes what happens to them back to the source they came from.
	/// </summary>
	public class ActContactsManager
	{
		private DialerActivity m_Activity;
		private readonly ActivityEngine m_Engine;
		private readonly DBConnectionProperties m_ConnectionProperties;
		// The contacts handed out, by list and id, with when: MemoryCleanup forgets those older than two hours.
		private readonly Dictionary<string, DateTime> m_HandedOut = new Dictionary<string, DateTime>();
		private bool m_ProgressiveContactsLeft = true;

		public ActContactsManager(DialerActivity activity, DBConnectionProperties connectionProperties, ActivityEngine engine)
		{
			m_Activity = activity;
			m_ConnectionProperties = connectionProperties;
			m_Engine = engine;
		}

		public IMonitoring Monitoring { get; set; }

		private void Log(string message)
		{
			if (Monitoring != null)
				Monitoring.Log(message, "Contacts Manager " + m_Activity.Id);
		}

		private IEnumerable<IContactsDataSource5> Sources
		{
			// Evaluated on every use, so it always follows the activity set by the constructor or
			// by Update.
			get { return m_Activity.OrderedContactsDataSources.OfType<IContactsDataSource5>(); }
		}

		private IContactsDataSource5 Source(string contactListId)
		{
			IContactsDataSource5 source = m_Activity.GetContactDatasource(contactListId) as IContactsDataSource5;
			// An unknown list id, or a source that does not implement IContactsDataSource5, is
			// logged here, and each caller then does nothing.
			if (source == null)
				Log(string.Format("No contacts source '{0}'", contactListId));
			return source;
		}

		/// <summary>Up to count contacts, taken from the sources in order until there are enough.</summary>
		private Contact[] Fetch(int count, Func<IContactsDataSource5, int, ContactInformation[]> fetch)
		{
			List<Contact> contacts = new List<Contact>();
			foreach (IContactsDataSource5 source in Sources)
			{
				if (contacts.Count >= count)
					break;
				ContactInformation[] fetched;
				try
				{
					// Asks each source only for what is still missing; e.g. count 10, and the
					// first source gives 6, so the next is asked for 4. A null reply counts as
					// empty.
					fetched = fetch(source, count - contacts.Count) ?? new ContactInformation[0];
				}
				catch (Exception ex)
				{
					Log(ex.ToString());
					// A source that throws is logged and skipped, so one failing source does not
					// stop the others from being asked.
					continue;
				}
				foreach (ContactInformation ci in fetched.Where(c => c != null))
				{
					// Stamping the list and activity ids here lets the write-back methods find
					// this source again from the contact alone.
					ci.ContactListId = source.Id;
					ci.ActivityId = m_Activity.Id;
					// Fetch and MemoryCleanup both lock the dictionary, so they never change it at
					// the same time; fetching a key again overwrites its time.
					lock (m_HandedOut)
						m_HandedOut[source.Id + "/" + ci.ContactId] = DateTime.Now;
					contacts.Add(new Contact(m_Engine, ci, source.Id));
				}
			}
			return contacts.ToArray();
		}

		public Contact[] GetNonTargetedCallbacks(int count, string skillsSignature)
		{
			return Fetch(count, (s, n) => s.GetNonTargetedCallbacks(n, m_Activity.Media, m_Activity.Id, false));
		}

		public Contact[] GetNextProgressiveContacts(int count, string skillsSignature)
		{
			Contact[] contacts = Fetch(count, (s, n) => s.GetNextProgressiveContacts(n, m_Activity.Media, m_Activity.Id));
			// Any non-empty fetch sets the flag back to true, so progressive dialing resumes as
			// soon as a source has contacts again.
			m_ProgressiveContactsLeft = contacts.Length > 0;
			return contacts;
		}

		public Contact[] GetNextContacts(int count, string skillsSignature)
		{
			return Fetch(count, (s, n) => s.GetNextContacts(n, m_Activity.Media, m_Activity.Id));
		}

		/// <summary>Whether progressive contacts are to be fetched: until a fetch finds none.</summary>
		public bool ProgressiveDialingNeeded(string skillsSignature)
		{
			return m_ProgressiveContactsLeft;
		}

		/// <summary>What each source's DB action did, by name.</summary>
		public IDictionary<string, int> DBAction()
		{
			Dictionary<string, int> result = new Dictionary<string, int>();
			foreach (IContactsDataSource5 source in Sources)
			{
				// Names are merged across sources, and a later source overwrites an earlier one
				// with the same name; e.g. A {"purged": 3} and B {"purged": 5} give 5, not 8.
				IDictionary<string, int> done = source.DBAction(null);
				if (done != null)
					foreach (KeyValuePair<string, int> d in done)
						result[d.Key] = d.Value;
			}
			return result;
		}

		public void MemoryCleanup()
		{
			// An entry handed out at 09:00 is removed by a cleanup at 11:30, whose limit is 09:30.
			DateTime limit = DateTime.Now.AddHours(-2);
			lock (m_HandedOut)
				foreach (string key in m_HandedOut.Where(h => h.Value < limit).Select(h => h.Key).ToList())
					m_HandedOut.Remove(key);
		}

		public SystemDataInformation GetSystemDataInformation()
		{
			// Select is lazy, so the sources after the first one that returns information are not
			// asked; with none, an empty SystemDataInformation is returned.
			return Sources.Select(s => s.GetSystemDataInformation(m_Activity.Media, m_Activity.Id)).FirstOrDefault(i => i != null) ?? new SystemDataInformation();
		}

		/// <summary>Callbacks whose date range ended undialed are made callbacks again, count at most per source.</summary>
		public void CheckDateRangeExitedCallbacks(int count)
		{
			foreach (IContactsDataSource5 source in Sources)
				source.VerifyMissedAndCallback(count, 0, 0);
		}

		public void Update(DialerActivity activity)
		{
			// Contacts already fetched keep the list and activity ids stamped on them at fetch
			// time.
			m_Activity = activity;
		}

		public void SetContactDialingStatus(string contactListId, string contactId, string activityId, string dialId, DialDisconnectionReason reason,
			string destination, string agentId, int agentUnavailable, int increaseAgentUnavailable, int totalDialed, string dialInfo)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SetContactDialingStatus(contactId, activityId, dialId, reason, destination);
		}

		public void SetContactQualification(string contactListId, string contactId, string qualificationId, bool argued, int positive, bool exportable)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SetQualification(contactId, qualificationId);
		}

		public void SuggestCallback(string contactListId, string internalId, string dialId, string agentId, string targetAgentId, string targetActivityId,
			string previousActivityId, string targetDestination, DateTime startDate, DateTime endDate, int dialingModeOverride, bool increaseDialed,
			string voicemail, string voicemailResource, string uui)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SuggestNextActionIsCallback(internalId, agentId, targetAgentId, targetActivityId, previousActivityId, targetDestination, startDate, endDate, dialingModeOverride, increaseDialed);
		}

		public void SuggestRetryAt(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SuggestNextActionIsRetryAt(internalId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
		}

		public void SuggestRetryNotBefore(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SuggestNextActionIsRetryNotBefore(internalId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
		}

		public void SuggestDoNotRetry(string contactListId, string internalId, string dialId, ContactState state, string agentId, bool increaseDialed)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SuggestNextActionIsDoNotRetry(internalId, state, agentId, increaseDialed);
		}

		public void ActivityChange(string contactListId, string internalId, string dialId, string newActivityId, ContactState state, string handlerActivity, string handler)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SetNewActivity(internalId, newActivityId, state, handlerActivity, handler);
		}

		/// <summary>Keeps the contact from being fetched again: a source that locks sets of contacts locks it, another loads it as a callback, which locks it.</summary>
		public void LockContact(string contactListId, string internalId)
		{
			IContactsDataSource5 source = Source(contactListId);
			// The type test comes first; a null source fails it and is then stopped by the null
			// check.
			if (source is IContactsDataSource12)
				((IContactsDataSource12)source).LockContacts(new string[] { internalId });
			else if (source != null)
				source.GetContact(internalId);
		}

		public void UnlockContact(string contactListId, string internalId)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.UnlockContacts(new string[] { internalId });
		}

		public void SetDialingStarted(string contactListId, string contactId)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SetDialingStarted(contactId);
		}

		public void SetContactTerminated(string contactListId, string contactId, string agentId)
		{
			IContactsDataSource5 source = Source(contactListId);
			if (source != null)
				source.SetContactTerminated(contactId, agentId);
		}
	}
}
