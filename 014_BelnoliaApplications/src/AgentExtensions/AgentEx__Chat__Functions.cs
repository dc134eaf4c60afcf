/*
 * Defines the chat commands an agent can run through the agent extension application. Each command
 * finds the conversation named in the request, acts in it for the calling agent, and returns the
 * conversation id on success. Null, returned when the conversation is missing or the chat action
 * is refused, makes ClientApp answer 404. The shared base class supplies the lookup; every command
 * keeps the ChatInstance given to it.
 */
using System.Collections.Specialized;
using System.Linq;

using ZalriRex.ApplicationServer;

namespace Belnolia.Applications
{
	using Belnolia.Applications.AgentExtensions;

	/// <summary>The chat functions' common part: the conversation named by the "id" argument.</summary>
	internal abstract class AgentEx__Chat__Function : ExtensionFunction
	{
		protected readonly ChatApp.ChatInstance m_Instance;

		protected AgentEx__Chat__Function(ChatApp.ChatInstance instance)
		{
			m_Instance = instance;
		}

		protected static ChatConversation FindConversation(NameValueCollection arguments)
		{
			// An absent id argument gives null, which matches only a conversation whose own id is
			// null.
			string id = arguments[WellKnown.Url.ConversationId];
			// Returns the first matching conversation, or null when none matches.
			return ChatConversation.Conversations.FirstOrDefault(c => c.ConversationId == id);
		}
	}

	/// <summary>Chat.AcceptConversation: the agent joins the conversation as a member known by its agent id.</summary>
	internal class AgentEx__Chat__AcceptConversationFunction : AgentEx__Chat__Function
	{
		public AgentEx__Chat__AcceptConversationFunction(ChatApp.ChatInstance instance) : base(instance) { }

		public override string Name { get { return "Chat.AcceptConversation"; } }

		public override string Execute(IUserCredentials agent, NameValueCollection arguments)
		{
			var conversation = FindConversation(arguments);
			// The agent's id serves as the member key and as the user id, and the display name is
			// the Name argument when given, else the agent's account.
			if (conversation == null || !conversation.AddMember(agent.UserId, arguments[WellKnown.Settings.Name] ?? agent.UserAccount, agent.UserId, null, null, true))
				return null;

			// The waiting flag is cleared only after the agent was added successfully.
			conversation.IsWaiting = false;
			return conversation.ConversationId;
		}
	}

	/// <summary>Chat.SayToCustomer: the agent says the "text" argument in the conversation.</summary>
	internal class AgentEx__Chat__SayToCustomerFunction : AgentEx__Chat__Function
	{
		public AgentEx__Chat__SayToCustomerFunction(ChatApp.ChatInstance instance) : base(instance) { }

		public override string Name { get { return "Chat.SayToCustomer"; } }

		public override string Execute(IUserCredentials agent, NameValueCollection arguments)
		{
			var conversation = FindConversation(arguments);
			// The text is taken from the SendEventContent argument and goes through the
			// conversation's application, not straight to the conversation.
			if (conversation == null || !conversation.Application.SayInConversation(conversation.ConversationId, agent.UserId, arguments[WellKnown.Command.SendEventContent]))
				return null;
			return conversation.ConversationId;
		}
	}

	/// <summary>Chat.SendMessageToAgent: the agent whispers the "text" argument to the other agents of the conversation.</summary>
	internal class AgentEx__Chat__SendMessageToAgentFunction : AgentEx__Chat__Function
	{
		public AgentEx__Chat__SendMessageToAgentFunction(ChatApp.ChatInstance instance) : base(instance) { }

		public override string Name { get { return "Chat.SendMessageToAgent"; } }

		public override string Execute(IUserCredentials agent, NameValueCollection arguments)
		{
			var conversation = FindConversation(arguments);
			// The null-conditional call leaves member null when there is no conversation, so the
			// test below covers both cases; only a member of the conversation can whisper.
			var member = conversation?.GetMember(agent.UserId);
			if (member == null || !conversation.Say(member, (int)ChatEventType.Whisper, arguments[WellKnown.Command.SendEventContent]))
				return null;
			return conversation.ConversationId;
		}
	}

	/// <summary>Chat.EndWork: the agent leaves the conversation.</summary>
	internal class AgentEx__Chat__EndWorkFunction : AgentEx__Chat__Function
	{
		public AgentEx__Chat__EndWorkFunction(ChatApp.ChatInstance instance) : base(instance) { }

		public override string Name { get { return "Chat.EndWork"; } }

		public override string Execute(IUserCredentials agent, NameValueCollection arguments)
		{
			var conversation = FindConversation(arguments);
			// Leaving goes through the application, which reports whether the agent could be
			// removed.
			if (conversation == null || !conversation.Application.LeaveConversation(conversation.ConversationId, agent.UserId))
				return null;
			return conversation.ConversationId;
		}
	}
}
