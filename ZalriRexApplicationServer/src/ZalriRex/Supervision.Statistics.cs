using System;

// What the statistics tell their supervisors: which item changed and which of its parts.
namespace ZalriRex.Supervision
{
	public enum SupervisionDataClass { Agent, Queue, Inbound, Outbound, Team, Campaign, Contact, ContactHistory }

	/// <summary>The parts of an item that changed; the real-time part is named Realtime or Status.</summary>
	[Flags]
	public enum SupervisionRefreshType { None = 0, Parameter = 0x1, Status = 0x2, Realtime = Status, History = 0x4, Production = 0x8 }

	public enum DispatcherRefreshItem { Team, Queue, Inbound }

	[Flags]
	public enum DispatcherRefreshType { None = 0, Parameter = 0x1, History = 0x2, Production = 0x4, RealTime = 0x8 }

	/// <summary>An agent's roles (the agent parameters' UserRoles).</summary>
	[Flags]
	public enum AgentRoles { None = 0, ACDAgent = 0x1, Supervisor = 0x2, WebCallback = 0x4, Backup = 0x8, Email = 0x10, System = 0x20, VirtualAgent = 0x40, IPPOut = 0x80, EBSP = 0x100 }

	public class SupervisionEventArgs : EventArgs
	{
		public SupervisionEventArgs(string identifier, SupervisionDataClass dataClass)
		{
			Identifier = identifier;
			DataClass = dataClass;
		}

		public string Identifier { get; private set; }
		public SupervisionDataClass DataClass { get; private set; }
	}

	public class SupervisionChangeEventArgs : SupervisionEventArgs
	{
		public SupervisionChangeEventArgs(string identifier, SupervisionDataClass dataClass, SupervisionRefreshType refreshType)
			: base(identifier, dataClass)
		{
			RefeshType = refreshType;
		}

		public SupervisionRefreshType RefeshType { get; private set; }
	}
}
