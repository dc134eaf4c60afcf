using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.ApplicationServer;

namespace ZalriRex.Dispatcher
{
	/// <summary>
	/// The in-process dispatcher: one store of items (by type and id, each with named data values)
	/// shared by every DispatcherClient built on it. Triggers and data changes are handed, at once
	/// and on the caller's thread, to every client that registered for them.
	/// </summary>
	public partial class MainDispatcher : IDispatcher
	{
		private readonly Dictionary<string, Dictionary<string, object>> m_Items = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
		private readonly List<DispatcherClient> m_Clients = new List<DispatcherClient>();
		// The items that AddItem added: data written to an item before does not add it.
		private readonly HashSet<string> m_Added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		private static string ItemKey(DispatcherItemTypes itemType, string itemId)
		{
			return ((int)itemType).ToString() + ":" + itemId;
		}

		internal void Attach(DispatcherClient client)
		{
			lock (m_Clients)
				m_Clients.Add(client);
		}

		internal void Detach(DispatcherClient client)
		{
			lock (m_Clients)
				m_Clients.Remove(client);
		}

		private DispatcherClient[] Clients
		{
			get { lock (m_Clients) return m_Clients.ToArray(); }
		}

		public bool ItemExists(DispatcherItemTypes itemType, string itemId)
		{
			lock (m_Items)
				return m_Items.ContainsKey(ItemKey(itemType, itemId));
		}

		/// <summary>True the first time the item is added, also when data was written to it before; false once added.</summary>
		internal bool AddItem(DispatcherItemTypes itemType, string itemId)
		{
			lock (m_Items)
			{
				string key = ItemKey(itemType, itemId);
				if (!m_Added.Add(key))
					return false;
				if (!m_Items.ContainsKey(key))
					m_Items.Add(key, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
			}
			return true;
		}

		internal bool RemoveItem(DispatcherItemTypes itemType, string itemId)
		{
			lock (m_Items)
			{
				m_Added.Remove(ItemKey(itemType, itemId));
				if (!m_Items.Remove(ItemKey(itemType, itemId)))
					return false;
			}
			foreach (DispatcherClient client in Clients)
				client.OnItemRemoved(itemType, itemId);
			return true;
		}

		/// <summary>The stored value; else the answer of a client that executes the item's type; else null.</summary>
		internal object GetItemData(DispatcherItemTypes itemType, string itemId, string name, object tag)
		{
			lock (m_Items)
			{
				Dictionary<string, object> data;
				object value;
				if (m_Items.TryGetValue(ItemKey(itemType, itemId), out data) && data.TryGetValue(name, out value))
					return value;
			}
			foreach (DispatcherClient client in Clients)
			{
				object value = client.OnExecute(itemType, itemId, name, tag);
				if (value != null)
					return value;
			}
			return null;
		}

		/// <summary>Stores the value (adding the item when it is new) and tells the data-change targets.</summary>
		internal bool SetItemData(DispatcherItemTypes itemType, string itemId, string name, object value)
		{
			if (name == null)
				return false;
			lock (m_Items)
			{
				string key = ItemKey(itemType, itemId);
				Dictionary<string, object> data;
				if (!m_Items.TryGetValue(key, out data))
					m_Items.Add(key, data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
				data[name] = value;
			}
			foreach (DispatcherClient client in Clients)
				client.OnDataChanged(itemType, itemId, name, value);
			return true;
		}

		internal IEnumerable<IDispatcherData> ListItemData(DispatcherItemTypes itemType, string itemId)
		{
			lock (m_Items)
			{
				Dictionary<string, object> data;
				if (!m_Items.TryGetValue(ItemKey(itemType, itemId), out data))
					return new IDispatcherData[0];
				return data.Select(pair => (IDispatcherData)new DispatcherData(pair.Key, pair.Value)).ToList();
			}
		}

		/// <summary>Hands the trigger to every target registered for it; false when none was.</summary>
		internal bool TriggerItem(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
		{
			bool reached = false;
			foreach (DispatcherClient client in Clients)
				reached |= client.OnTrigger(itemType, itemId, triggerId, parameters);
			return reached;
		}

		/// <summary>Hands an agent's new media availability to every registered handler; false when none was.</summary>
		internal bool SetAgentAvailable(string agentId, IEnumerable<AgentMediaAvailability> media)
		{
			bool reached = false;
			foreach (DispatcherClient client in Clients)
				reached |= client.OnAgentAvailable(agentId, media);
			return reached;
		}

		private sealed class DispatcherData : IDispatcherData
		{
			public DispatcherData(string key, object value) { Key = key; Value = value; }
			public string Key { get; private set; }
			public object Value { get; private set; }
		}
	}
}
