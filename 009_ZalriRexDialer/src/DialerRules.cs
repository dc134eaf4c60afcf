using System.Collections.Generic;

namespace ZalriRex.Dialer
{
	/// <summary>What a contact's dials come to once none reached it.</summary>
	public class DialerRules
	{
		/// <summary>The outcome of a contact: the reason and destination that stand for all its dials, and the dial (contact item) it is told on.</summary>
		public class DialDisconnectionDestinationPair
		{
			public DialDisconnectionReason DisconectReason;
			public string Destination;
			public string ContactId;
		}

		// The more a reason tells of the contact, the earlier it stands here: a contact that was reached once
		// is reached, one that was busy once is busy rather than not answering.
		private static readonly List<DialDisconnectionReason> s_Weight = new List<DialDisconnectionReason>
		{
			DialDisconnectionReason.Disconnected, DialDisconnectionReason.Answered, DialDisconnectionReason.Abandoned,
			DialDisconnectionReason.MachineDetected, DialDisconnectionReason.Fax, DialDisconnectionReason.Busy,
			DialDisconnectionReason.ProspectBusy, DialDisconnectionReason.NoAnswer,
		};

		private readonly ActivityEngine m_Engine;

		public DialerRules(ActivityEngine engine)
		{
			m_Engine = engine;
		}

		private static int Weight(DialDisconnectionReason reason)
		{
			int index = s_Weight.IndexOf(reason);
			return index < 0 ? s_Weight.Count : index;
		}

		/// <summary>Of the contact's dials, the one whose end tells most (the last one among equals).</summary>
		public DialDisconnectionDestinationPair ContactNotReached(Contact contact)
		{
			DialDisconnectionReason[] reasons = contact.DestinationEndReasons;
			string[] destinations = contact.DestinationsDialed;
			DialDisconnectionDestinationPair result = new DialDisconnectionDestinationPair { ContactId = contact.DialId };
			int best = -1;
			for (int i = 0; i < reasons.Length; ++i)
				if (best < 0 || Weight(reasons[i]) <= Weight(reasons[best]))
					best = i;
			if (best >= 0)
			{
				result.DisconectReason = reasons[best];
				result.Destination = best < destinations.Length ? destinations[best] : null;
			}
			else if (destinations.Length > 0)
				result.Destination = destinations[destinations.Length - 1];
			return result;
		}
	}
}
