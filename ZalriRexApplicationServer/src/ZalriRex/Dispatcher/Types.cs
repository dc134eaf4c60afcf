using System;
using System.Collections.Generic;

namespace ZalriRex.Dispatcher
{
	/// <summary>Kinds of item kept by the dispatcher; a client names those it works on.</summary>
	[Flags]
	public enum DispatcherItemTypes
	{
		None = 0,
		Contact = 0x1,
		Contacts = 0x2,
		ContactState = 0x4,
		Conversation = 0x8,
		Agent = 0x10,
		User = 0x20,
		AgentState = 0x40,
		Queue = 0x80,
		Service = 0x100,
		Session = 0x200,
		Host = 0x400,
		Application = 0x800,
		Campaign = 0x1000,
		Inbound = 0x2000,
		OutboundCampaign = 0x4000,
		OutboundCmpPhone = 0x8000,
		ServerStates = 0x10000,
		Json = 0x20000,
		MonitoredObject = 0x40000,
		SupGroup = 0x80000,
		HistoricalStatus = 0x100000,
		All = 0x1FFFFF,
	}

	/// <summary>Kinds of event a client takes part in.</summary>
	[Flags]
	public enum DispatcherEventTypes
	{
		None = 0,
		Trigger = 0x1,
		DataChange = 0x2,
		Execute = 0x4,
		Custom = 0x8,
		All = Trigger | DataChange | Execute | Custom,
	}

	/// <summary>How a client keeps item data; in-process every mode reads and writes the one shared store.</summary>
	[Flags]
	public enum DispatcherDataModes
	{
		None = 0,
		Read = 0x1,
		Cache = 0x2,
		Token = 0x4,
		Memory = 0x8,
		BroadbandAndLocal = 0x10,
	}

	/// <summary>A trigger fired on an item: (item type, item id, trigger name, arguments).</summary>
	public delegate void DispatcherTriggerDelegate(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters);

	/// <summary>Any dispatcher event: (event kind, item type, item id, trigger or data name, arguments or value).</summary>
	public delegate void DispatcherEventDelegate(DispatcherEventTypes eventType, DispatcherItemTypes itemType, string itemId, string name, object data);

	/// <summary>A data value of an item changed: (item type, item id, data name, new value).</summary>
	public delegate void DispatcherDataDelegate(DispatcherItemTypes itemType, string itemId, string name, object data);

	/// <summary>Asked for a value of an item that the store does not hold: returns it, or null.</summary>
	public delegate object DispatcherExecuteDelegate(DispatcherItemTypes itemType, string itemId, string name, object tag);

	/// <summary>An item was added or removed.</summary>
	public delegate void DispatcherItemDelegate(DispatcherItemTypes itemType, string itemId);

	/// <summary>One data value of an item.</summary>
	public partial interface IDispatcherData
	{
		string Key { get; }
		object Value { get; }
	}

	/// <summary>The dispatcher the clients connect to.</summary>
	public partial interface IDispatcher
	{
	}

	/// <summary>What the statistics read and write through a dispatcher client.</summary>
	public partial interface IDispatcherClient
	{
		void RegisterDataChangeTarget(DispatcherItemTypes itemType, string itemId, string name, DispatcherDataDelegate target);
		object GetItemData(DispatcherItemTypes itemType, string itemId, string name);
		bool SetItemData(DispatcherItemTypes itemType, string itemId, string[] names, object[] values);
	}

	/// <summary>An agent's availability for one media: available, outbound restricted, capacity.</summary>
	public partial class AgentMediaAvailability
	{
		public AgentMediaAvailability(MediaType mediaType, bool restrictOutbound, bool available, int capacity)
		{
			MediaType = mediaType;
			RestrictOutbound = restrictOutbound;
			Available = available;
			Capacity = capacity;
		}

		public MediaType MediaType { get; private set; }
		public bool RestrictOutbound { get; private set; }
		public bool Available { get; private set; }
		public int Capacity { get; private set; }
	}
}
