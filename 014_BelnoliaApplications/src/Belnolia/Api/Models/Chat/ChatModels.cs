namespace Belnolia.Api.Models.Chat
{
	// The bodies of the chat API's routes (ChatController, channels/chat). They live beside ChatApp so that the
	// chat application and the Web API assembly share them without the one referencing the other.

	/// <summary>One line of the list of active conversations.</summary>
	public class ChatConversationSummary
	{
		public string Id { get; set; }
		/// <summary>True while the conversation waits for an agent.</summary>
		public bool IsWaiting { get; set; }
	}

	/// <summary>An active conversation.</summary>
	public class ChatConversation
	{
		public string Id { get; set; }
		public bool IsWaiting { get; set; }
		/// <summary>Whether the chat application holds it active (an agent in it, or waiting for one).</summary>
		public bool IsActive { get; set; }
		public System.Collections.Generic.List<ChatParty> Parties { get; set; }
	}

	/// <summary>The request to open a conversation: its first party, the visitor.</summary>
	public class ChatConversationRequest
	{
		/// <summary>The party's id; a new one when absent.</summary>
		public string PartyId { get; set; }
		public string DisplayName { get; set; }
	}

	/// <summary>An entry of a conversation's history.</summary>
	public class ChatAction
	{
		public int Index { get; set; }
		/// <summary>Say, Whisper (seen by agents only), Activate (a party entered) or Wait.</summary>
		public string Type { get; set; }
		public int Flags { get; set; }
		/// <summary>The party that did it (none for a Wait entry).</summary>
		public string From { get; set; }
		public string To { get; set; }
		public string Content { get; set; }
	}

	/// <summary>The request to add an entry to a conversation (by the party it names) or by a party.</summary>
	public class ChatActionRequest
	{
		/// <summary>The acting party, on the conversation's route; the party's route names its own.</summary>
		public string PartyId { get; set; }
		/// <summary>Say (the default) or Whisper.</summary>
		public string Type { get; set; }
		public string Content { get; set; }
	}

	/// <summary>A member of a conversation.</summary>
	public class ChatParty
	{
		public string Id { get; set; }
		public string DisplayName { get; set; }
		/// <summary>The agent's id for an agent, else none.</summary>
		public string AgentId { get; set; }
		/// <summary>Given only to whoever adds the party: the signature of the party's signed requests.</summary>
		public string Signature { get; set; }
	}

	/// <summary>The request to add a member to a conversation.</summary>
	public class ChatPartyRequest
	{
		/// <summary>The party's id; a new one when absent.</summary>
		public string PartyId { get; set; }
		public string DisplayName { get; set; }
		/// <summary>Set for an agent: the conversation then no longer waits.</summary>
		public string AgentId { get; set; }
	}

	/// <summary>Changes to a member of a conversation.</summary>
	public class ChatPartyUpdate
	{
		/// <summary>The party leaves the conversation.</summary>
		public bool Leave { get; set; }
	}
}
