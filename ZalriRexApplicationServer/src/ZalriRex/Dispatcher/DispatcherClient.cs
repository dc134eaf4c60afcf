/*
 * Connects one application to a MainDispatcher: the constructor attaches the client and Close
 * detaches it. While attached, the dispatcher calls the internal On methods to hand over triggers,
 * data changes, value requests, removals and agent availability, while data reads and writes are
 * forwarded straight to the dispatcher. Triggers and data changes are routed through two lists of
 * Target records, filtered by item type, item id and name, where null in any of them matches
 * everything. Each list is locked when changed and copied before handlers run, so a handler may
 * register or unregister during a delivery. Every handler runs inside Call, so one that throws is
 * logged and the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.ApplicationServer;

namespace ZalriRex.Dispatcher
{
	/// <summary>
	/// One application's connection to the dispatcher: reads and writes item data, fires triggers,
	/// and receives the triggers, data changes and requests it registered for.
	/// </summary>
	public partial class DispatcherClient : IDispatcherClient
	{
		/// <summary>
		/// One registration, where null ItemType, ItemId or Name acts as a wildcard. Handler is a
		/// trigger, event or data delegate, depending on which list holds it.
		/// </summary>
		private sealed class Target
		{
			public DispatcherItemTypes? ItemType;
			public string ItemId;
			public string Name;
			public Delegate Handler;

			public bool Matches(DispatcherItemTypes itemType, string itemId, string name)
			{
				// Item types are flags, so any shared flag matches and None acts like null. Ids
				// and names compare case-insensitively.
				return (ItemType == null || ItemType.Value == DispatcherItemTypes.None || (ItemType.Value & itemType) != 0)
					&& (ItemId == null || string.Equals(ItemId, itemId, StringComparison.OrdinalIgnoreCase))
					&& (Name == null || string.Equals(Name, name, StringComparison.OrdinalIgnoreCase));
			}
		}

		private readonly MainDispatcher m_Dispatcher;
		private readonly List<Target> m_TriggerTargets = new List<Target>();
		private readonly List<Target> m_DataTargets = new List<Target>();
		private readonly List<DispatcherExtensions.AgentAvailableHandlerDelegate> m_AgentAvailableHandlers = new List<DispatcherExtensions.AgentAvailableHandlerDelegate>();

		public DispatcherClient(IDispatcher dispatcher, DispatcherItemTypes itemTypes, DispatcherEventTypes eventTypes, DispatcherDataModes dataModes)
		{
			// Only a MainDispatcher is accepted; through the as cast, any other IDispatcher, or
			// null, throws ArgumentException.
			m_Dispatcher = dispatcher as MainDispatcher;
			if (m_Dispatcher == null)
				throw new ArgumentException("No dispatcher to connect to.", "dispatcher");
			ItemTypes = itemTypes;
			EventTypes = eventTypes;
			DataModes = dataModes;
			// Attach comes last, so the dispatcher sees the item types, event types and data modes
			// already set.
			m_Dispatcher.Attach(this);
		}

		public DispatcherItemTypes ItemTypes { get; private set; }
		public DispatcherEventTypes EventTypes { get; private set; }
		public DispatcherDataModes DataModes { get; private set; }

		/// <summary>Asked for an item value that the store does not hold (items of this client's types).</summary>
		public event DispatcherExecuteDelegate ItemExecuted;
		/// <summary>An item of this client's types was removed.</summary>
		public event DispatcherItemDelegate ItemRemoved;

		/// <summary>Leaves the dispatcher: nothing more is handed to this client.</summary>
		public void Close() { m_Dispatcher.Detach(this); }

		public bool AddItem(DispatcherItemTypes itemType, string itemId) { return m_Dispatcher.AddItem(itemType, itemId); }
		public bool RemoveItem(DispatcherItemTypes itemType, string itemId) { return m_Dispatcher.RemoveItem(itemType, itemId); }
		public bool ItemExists(DispatcherItemTypes itemType, string itemId) { return m_Dispatcher.ItemExists(itemType, itemId); }

		public object GetItemData(DispatcherItemTypes itemType, string itemId, string name)
		{
			// A null tag makes this a plain read; ExecuteItem passes its tag through the same
			// dispatcher call.
			return m_Dispatcher.GetItemData(itemType, itemId, name, null);
		}

		public object[] GetItemData(DispatcherItemTypes itemType, string itemId, params string[] names)
		{
			// Makes one dispatcher read per name, with the results in the order of names.
			return names.Select(name => m_Dispatcher.GetItemData(itemType, itemId, name, null)).ToArray();
		}

		/// <summary>Asks for a value with an argument; answered by a client that executes the item's type.</summary>
		public object ExecuteItem(DispatcherItemTypes itemType, string itemId, string name, object tag)
		{
			return m_Dispatcher.GetItemData(itemType, itemId, name, tag);
		}

		public bool SetItemData(DispatcherItemTypes itemType, string itemId, string name, object value)
		{
			return m_Dispatcher.SetItemData(itemType, itemId, name, value);
		}

		public bool SetItemData(DispatcherItemTypes itemType, string itemId, string[] names, object[] values)
		{
			// Missing arrays, or arrays of different length, write nothing and return false.
			if (names == null || values == null || names.Length != values.Length)
				return false;
			// Every pair is attempted even after a failure, and the result is true only if all
			// succeeded. Three names with the second failing means all three are tried and false
			// is returned.
			bool done = true;
			for (int i = 0; i < names.Length; i++)
				done &= m_Dispatcher.SetItemData(itemType, itemId, names[i], values[i]);
			return done;
		}

		public IEnumerable<IDispatcherData> ListItemData(DispatcherItemTypes itemType, string itemId)
		{
			return m_Dispatcher.ListItemData(itemType, itemId);
		}

		/// <summary>Writes the properties into the contact's data; false when the contact does not exist.</summary>
		public bool UpdateContactProperties(string contactId, Dictionary<string, string> properties)
		{
			// A missing contact returns false before anything is written. Keys and Values of one
			// dictionary enumerate in matching order, so each name is paired with its own value.
			if (!m_Dispatcher.ItemExists(DispatcherItemTypes.Contact, contactId))
				return false;
			return SetItemData(DispatcherItemTypes.Contact, contactId, properties.Keys.ToArray(), properties.Values.Cast<object>().ToArray());
		}

		public bool TriggerItem(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
		{
			return m_Dispatcher.TriggerItem(itemType, itemId, triggerId, parameters);
		}

		/// <summary>Receives the trigger on items of any type; a null target removes the registration.</summary>
		public void RegisterTriggerTarget(string triggerId, DispatcherTriggerDelegate target)
		{
			// With null item type and id, the target matches this trigger on every item.
			Register(m_TriggerTargets, null, null, triggerId, target);
		}

		public void RegisterTriggerTarget(DispatcherItemTypes itemType, string triggerId, DispatcherTriggerDelegate target)
		{
			Register(m_TriggerTargets, itemType, null, triggerId, target);
		}

		public void RegisterTriggerTarget(DispatcherItemTypes itemType, string triggerId, DispatcherEventDelegate target)
		{
			// Shares the trigger list with the trigger delegates; OnTrigger tells the two delegate
			// kinds apart when calling.
			Register(m_TriggerTargets, itemType, null, triggerId, target);
		}

		/// <summary>Receives the changes of the named value on items of any type.</summary>
		public void RegisterDataChangeTarget(string name, DispatcherDataDelegate target)
		{
			Register(m_DataTargets, null, null, name, target);
		}

		public void RegisterDataChangeTarget(DispatcherItemTypes itemType, string name, DispatcherDataDelegate target)
		{
			Register(m_DataTargets, itemType, null, name, target);
		}

		/// <summary>Receives the changes of the named value on one item, or on every item of the type when the id is null.</summary>
		public void RegisterDataChangeTarget(DispatcherItemTypes itemType, string itemId, string name, DispatcherDataDelegate target)
		{
			Register(m_DataTargets, itemType, itemId, name, target);
		}

		public void RegisterAgentAvailableHandler(DispatcherExtensions.AgentAvailableHandlerDelegate handler)
		{
			// Locked because OnAgentAvailable copies the list under the same lock.
			lock (m_AgentAvailableHandlers)
				m_AgentAvailableHandlers.Add(handler);
		}

		internal bool SetAgentAvailable(string agentId, IEnumerable<AgentMediaAvailability> media)
		{
			return m_Dispatcher.SetAgentAvailable(agentId, media);
		}

		private static void Register(List<Target> targets, DispatcherItemTypes? itemType, string itemId, string name, Delegate handler)
		{
			lock (targets)
			{
				// A null handler removes every target with exactly the same type, id and name,
				// with the name compared case-insensitively and the id exactly. This is an exact
				// comparison, not the wildcard test of Matches, so removing with a null id leaves
				// registrations for a specific id in place. Adding the same handler twice
				// registers it twice.
				if (handler == null)
					targets.RemoveAll(t => Nullable.Equals(t.ItemType, itemType) && t.ItemId == itemId && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
				else
					targets.Add(new Target { ItemType = itemType, ItemId = itemId, Name = name, Handler = handler });
			}
		}

		private static Target[] Matching(List<Target> targets, DispatcherItemTypes itemType, string itemId, string name)
		{
			// The matches are copied under the lock, so handlers run outside it.
			lock (targets)
				return targets.Where(t => t.Matches(itemType, itemId, name)).ToArray();
		}

		internal bool OnTrigger(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
		{
			// Whether the trigger was taken depends only on the number of matching targets, even
			// if their handlers throw.
			Target[] targets = Matching(m_TriggerTargets, itemType, itemId, triggerId);
			foreach (Target target in targets)
				Call(() =>
				{
					// A DispatcherEventDelegate receives the trigger as an event of type Trigger,
					// with the trigger id in the name position.
					var trigger = target.Handler as DispatcherTriggerDelegate;
					if (trigger != null)
						trigger(itemType, itemId, triggerId, parameters);
					else
						((DispatcherEventDelegate)target.Handler)(DispatcherEventTypes.Trigger, itemType, itemId, triggerId, parameters);
				}, triggerId);
			return targets.Length > 0;
		}

		internal void OnDataChanged(DispatcherItemTypes itemType, string itemId, string name, object value)
		{
			foreach (Target target in Matching(m_DataTargets, itemType, itemId, name))
				Call(() => ((DispatcherDataDelegate)target.Handler)(itemType, itemId, name, value), name);
		}

		internal object OnExecute(DispatcherItemTypes itemType, string itemId, string name, object tag)
		{
			// The event is read once into a local, so an unsubscribe between the check and the
			// call cannot null it. Items of types this client does not handle answer null, as does
			// a handler that throws. With several subscribers, the last one's result is returned.
			DispatcherExecuteDelegate handler = ItemExecuted;
			if (handler == null || (ItemTypes & itemType) == 0)
				return null;
			object result = null;
			Call(() => result = handler(itemType, itemId, name, tag), name);
			return result;
		}

		internal void OnItemRemoved(DispatcherItemTypes itemType, string itemId)
		{
			DispatcherItemDelegate handler = ItemRemoved;
			// Removals of item types this client does not handle are ignored.
			if (handler != null && (ItemTypes & itemType) != 0)
				Call(() => handler(itemType, itemId), itemId);
		}

		internal bool OnAgentAvailable(string agentId, IEnumerable<AgentMediaAvailability> media)
		{
			DispatcherExtensions.AgentAvailableHandlerDelegate[] handlers;
			// The handlers are copied under the lock so that they run unlocked.
			lock (m_AgentAvailableHandlers)
				handlers = m_AgentAvailableHandlers.ToArray();
			foreach (var handler in handlers)
				Call(() => handler(agentId, media), agentId);
			// True whenever a handler is registered, whatever the handlers did.
			return handlers.Length > 0;
		}

		/// <summary>A failing target is logged; the others still get the event.</summary>
		private static void Call(Action action, string what)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				// The argument what names the trigger, value, item or agent in the log entry.
				BaseApplication.Monitoring.Log(ex, "Dispatcher " + what);
			}
		}
	}
}
