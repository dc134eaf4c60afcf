/*
 * Keeps the store's Setting, Phone and Resource tables in memory and reports what changes in them.
 * The first read is lazy: any getter or subscription calls Watch, which reads all three tables
 * once and subscribes ReadSipChanges to Store.Changed. Each later change rereads the tables under
 * m_Sync. Tell then compares the old and new lists by id, ignoring case, and raises added, updated
 * and deleted events outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZalriRex.Admin
{
	public delegate void SettingAddedDelegate(Setting added);
	public delegate void SettingDeletedDelegate(Setting deleted);
	/// <summary>
	/// In the updated delegates the first argument is the object from the previous read and the
	/// second is the one just read.
	/// </summary>
	public delegate void SettingUpdatedDelegate(Setting oldValue, Setting newValue);
	public delegate void PhoneAddedDelegate(Phone added);
	public delegate void PhoneDeletedDelegate(Phone deleted);
	public delegate void PhoneUpdatedDelegate(Phone oldValue, Phone newValue);
	public delegate void ResourceAddedDelegate(Resource added);
	public delegate void ResourceDeletedDelegate(Resource deleted);
	public delegate void ResourceUpdatedDelegate(Resource oldValue, Resource newValue);

	/// <summary>A named value of the call-centre configuration (table "Setting").</summary>
	public partial class Setting
	{
		public string Id { get; set; }
		public string Value { get; set; }
	}

	/// <summary>An agent station (table "Phone"): its short code, SIP address and location.</summary>
	public partial class Phone
	{
		public string Id { get; set; }
		public string ShortCode { get; set; }
		public string Address { get; set; }
		public string ComputedLocationId { get; set; }
		public bool KeepConnected { get; set; }
		public bool IntegratedSoftphone { get; set; }
		public bool Register { get; set; }
		public string UserAgent { get; set; }
	}

	/// <summary>
	/// A SIP resource (table "Resource"): Role is Announcer, Agent or Gateway; Address its SIP URI; a gateway
	/// serves its Carrier with at most Capacity outbound channels (0: no limit).
	/// </summary>
	public partial class Resource
	{
		public string Id { get; set; }
		public string Role { get; set; }
		public string Address { get; set; }
		public string LocationId { get; set; }
		public string Carrier { get; set; }
		public int Capacity { get; set; }
		public int Cost { get; set; }
		public string RecordingUri { get; set; }
	}

	public partial class AdminAccess
	{
		/// <summary>
		/// These are null until the first Watch, and m_Phones being non-null marks that the tables
		/// have been read; ReadSipTables replaces each list whole rather than changing it.
		/// </summary>
		private List<Setting> m_Settings;
		private List<Phone> m_Phones;
		private List<Resource> m_Resources;

		/// <summary>
		/// Subscribing starts the watch, so a handler added before any read still hears every later
		/// change.
		/// </summary>
		public event SettingAddedDelegate SettingAddedEvent { add { Watch(); m_SettingAdded += value; } remove { m_SettingAdded -= value; } }
		public event SettingDeletedDelegate SettingDeletedEvent { add { Watch(); m_SettingDeleted += value; } remove { m_SettingDeleted -= value; } }
		public event SettingUpdatedDelegate SettingUpdatedEvent { add { Watch(); m_SettingUpdated += value; } remove { m_SettingUpdated -= value; } }
		public event PhoneAddedDelegate PhoneAddedEvent { add { Watch(); m_PhoneAdded += value; } remove { m_PhoneAdded -= value; } }
		public event PhoneDeletedDelegate PhoneDeletedEvent { add { Watch(); m_PhoneDeleted += value; } remove { m_PhoneDeleted -= value; } }
		public event PhoneUpdatedDelegate PhoneUpdatedEvent { add { Watch(); m_PhoneUpdated += value; } remove { m_PhoneUpdated -= value; } }
		public event ResourceAddedDelegate ResourceAddedEvent { add { Watch(); m_ResourceAdded += value; } remove { m_ResourceAdded -= value; } }
		public event ResourceDeletedDelegate ResourceDeletedEvent { add { Watch(); m_ResourceDeleted += value; } remove { m_ResourceDeleted -= value; } }
		public event ResourceUpdatedDelegate ResourceUpdatedEvent { add { Watch(); m_ResourceUpdated += value; } remove { m_ResourceUpdated -= value; } }

		private SettingAddedDelegate m_SettingAdded;
		private SettingDeletedDelegate m_SettingDeleted;
		private SettingUpdatedDelegate m_SettingUpdated;
		private PhoneAddedDelegate m_PhoneAdded;
		private PhoneDeletedDelegate m_PhoneDeleted;
		private PhoneUpdatedDelegate m_PhoneUpdated;
		private ResourceAddedDelegate m_ResourceAdded;
		private ResourceDeletedDelegate m_ResourceDeleted;
		private ResourceUpdatedDelegate m_ResourceUpdated;

		/// <summary>The "DefaultOriginator" setting: the caller id used when a call has none.</summary>
		public string DefaultOriginator
		{
			// Ids match ignoring case and the first match wins; the result is null when no such
			// setting exists.
			get { Watch(); lock (m_Sync) return m_Settings.Where(s => string.Equals(s.Id, "DefaultOriginator", StringComparison.OrdinalIgnoreCase)).Select(s => s.Value).FirstOrDefault(); }
		}

		public IEnumerable<Phone> Phones
		{
			// Returns a copy made under the lock, but the Phone objects inside are the ones kept
			// here.
			get { Watch(); lock (m_Sync) return m_Phones.ToList(); }
		}

		public IEnumerable<Resource> Resources
		{
			get { Watch(); lock (m_Sync) return m_Resources.ToList(); }
		}

		/// <summary>Reads the SIP tables on first use, and again on each commit, telling what changed.</summary>
		private void Watch()
		{
			lock (m_Sync)
			{
				if (m_Phones != null)
					return;
				ReadSipTables();
			}
			// Only the call that made the first read reaches this line, since later calls return
			// inside the lock, so the handler is subscribed once.
			Store.Changed += ReadSipChanges;
		}

		private void ReadSipTables()
		{
			// A record without an Id field takes its key as Id; boolean fields are true only for
			// the exact text "true".
			m_Settings = Records("Setting").Select(r => new Setting { Id = Value(r.Value, "Id") ?? r.Key, Value = Value(r.Value, "Value") }).ToList();
			m_Phones = Records("Phone").Select(r => new Phone
			{
				Id = Value(r.Value, "Id") ?? r.Key,
				ShortCode = Value(r.Value, "ShortCode"),
				Address = Value(r.Value, "Address"),
				ComputedLocationId = Value(r.Value, "ComputedLocationId") ?? Value(r.Value, "LocationId"),
				KeepConnected = Value(r.Value, "KeepConnected") == "true",
				IntegratedSoftphone = Value(r.Value, "IntegratedSoftphone") == "true",
				Register = Value(r.Value, "Register") == "true",
				UserAgent = Value(r.Value, "UserAgent"),
			}).ToList();
			m_Resources = Records("Resource").Select(r => new Resource
			{
				Id = Value(r.Value, "Id") ?? r.Key,
				Role = Value(r.Value, "Role"),
				Address = Value(r.Value, "Address"),
				LocationId = Value(r.Value, "LocationId"),
				Carrier = Value(r.Value, "Carrier"),
				Capacity = Number(Value(r.Value, "Capacity")),
				Cost = Number(Value(r.Value, "Cost")),
				RecordingUri = Value(r.Value, "RecordingUri"),
			}).ToList();
		}

		private void ReadSipChanges()
		{
			List<Setting> settings; List<Phone> phones; List<Resource> resources;
			lock (m_Sync)
			{
				// The old lists are kept before rereading so that Tell can compare them, and the
				// events are raised after the lock is left, so handlers run without holding
				// m_Sync.
				settings = m_Settings; phones = m_Phones; resources = m_Resources;
				ReadSipTables();
			}
			Tell(settings, m_Settings, s => s.Id, (a, b) => a.Value == b.Value, m_SettingAdded, m_SettingDeleted, m_SettingUpdated);
			// Phones and resources count as updated when their JSON serialisations differ in any
			// property, for example a Capacity going from 10 to 0.
			Tell(phones, m_Phones, p => p.Id, (a, b) => JObject.FromObject(a).ToString() == JObject.FromObject(b).ToString(), m_PhoneAdded, m_PhoneDeleted, m_PhoneUpdated);
			Tell(resources, m_Resources, r => r.Id, (a, b) => JObject.FromObject(a).ToString() == JObject.FromObject(b).ToString(), m_ResourceAdded, m_ResourceDeleted, m_ResourceUpdated);
		}

		private static void Tell<T>(List<T> before, List<T> after, Func<T, string> id, Func<T, T, bool> same, Delegate added, Delegate deleted, Delegate updated)
		{
			foreach (T item in after)
			{
				// Duplicate ids resolve to the first match. Example with settings: before {A=1,
				// B=2}, after {a=1, C=3}. Here a matches A ignoring case with the same Value, so
				// nothing is raised for it; C is added and B is deleted.
				T old = before.FirstOrDefault(b => string.Equals(id(b), id(item), StringComparison.OrdinalIgnoreCase));
				if (old == null)
					added?.DynamicInvoke(item);
				else if (!same(old, item))
					updated?.DynamicInvoke(old, item);
			}
			// Deletions are raised only after all additions and updates.
			foreach (T item in before)
				if (!after.Any(a => string.Equals(id(a), id(item), StringComparison.OrdinalIgnoreCase)))
					deleted?.DynamicInvoke(item);
		}
	}
}
