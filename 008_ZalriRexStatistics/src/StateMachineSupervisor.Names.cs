/*
 * The properties below keep no storage of their own: each getter returns the same object as the
 * field it names, so a change made through one name is seen through all of them.
 */
using System.Collections.Generic;
using ZalriRex.Admin;
using ZalriRex.Dispatcher;

namespace ZalriRex.Statistics
{
	// The pieces of this class name the same storage differently: these names lead to the one list or
	// field that StateMachineSupervisor.cs declares.
	public partial class StateMachineSupervisor
	{
		private AdminAccess aa;
		private int ai;
		/// <summary>
		/// A dictionary with the default ordinal, case-sensitive comparison of string keys.
		/// </summary>
		private readonly Dictionary<string, string> mLogchk = new Dictionary<string, string>();

		/// <summary>
		/// ab and ah have no m_ counterpart; ab is the only name for the contact list here.
		/// </summary>
		private SortedList<string, ContactDescription> ab { get { return _contactList; } }
		private SortedList<string, Inbound> ac { get { return _inboundList; } }
		private SortedList<string, Inbound> m_InboundList { get { return _inboundList; } }
		private SortedList<string, Queue> ad { get { return _queueList; } }
		private SortedList<string, Queue> m_QueueList { get { return _queueList; } }
		private SortedList<string, Outbound> ae { get { return _outboundList; } }
		private SortedList<string, Outbound> m_OutboundList { get { return _outboundList; } }
		private SortedList<string, TeamDescription> af { get { return _teamList; } }
		private SortedList<string, TeamDescription> m_TeamList { get { return _teamList; } }
		private SortedList<string, CampaignDescription> ag { get { return _campaignList; } }
		private SortedList<string, CampaignDescription> m_CampaignList { get { return _campaignList; } }
		private SortedList<string, DispatcherPublisherArg> ah { get { return _publisherArgs; } }
		private string aj { get { return _instanceId; } }
		private string ak { get { return _serialFileName; } }
		/// <summary>
		/// am and an are the only aliases with setters, so assigning either writes the underlying
		/// counter field directly.
		/// </summary>
		private int am { get { return _firstCounter; } set { _firstCounter = value; } }
		private int an { get { return _secondCounter; } set { _secondCounter = value; } }
	}
}
