namespace Belnolia.Api.Models.Chat
{
	// The bodies of the chat API's routes (ChatController, channels/chat). They live beside ChatApp so that the
	// chat application and the Web API assembly share them without the one referencing the other; the
	// controller uses no member of them yet.

	/// <summary>One line of the list of active conversations.</summary>
	public class ChatConversationSummary
	{
	}

	/// <summary>An active conversation.</summary>
	public class ChatConversation
	{
	}

	/// <summary>The request to open a conversation.</summary>
	public class ChatConversationRequest
	{
	}

	/// <summary>An entry of a conversation's history.</summary>
	public class ChatAction
	{
	}

	/// <summary>The request to add an entry to a conversation or a party.</summary>
	public class ChatActionRequest
	{
	}

	/// <summary>A member of a conversation.</summary>
	public class ChatParty
	{
	}

	/// <summary>The request to add a member to a conversation.</summary>
	public class ChatPartyRequest
	{
	}

	/// <summary>Changes to a member of a conversation.</summary>
	public class ChatPartyUpdate
	{
	}
}
