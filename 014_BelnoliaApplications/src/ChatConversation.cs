using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnolia.Applications
{
	/// <summary>Kinds of conversation events; a line sent to the page carries (Flags &lt;&lt; 8) | type.</summary>
	public enum ChatEventType
	{
		Say = 0,
		Whisper = 1,
		Activate = 2,
		Wait = 3
	}

	/// <summary>Hands a new event of a conversation to a member that takes its events as they come.</summary>
	public delegate void ChatEventHandler(ChatConversation conversation, ChatEvent chatEvent);

	/// <summary>One entry of a conversation's history.</summary>
	public class ChatEvent
	{
		public ChatEventType EventType { get; internal set; }
		public ChatConversation.ConversationMemberInfo From { get; internal set; }
		public ChatConversation.ConversationMemberInfo To { get; internal set; }
		public int Flags { get; internal set; }
		public string Content { get; internal set; }
		public int EventIndex { get; internal set; }
	}

	/// <summary>
	/// A chat conversation of a ChatApp: its members (visitors and agents, each known by its session id),
	/// and its history, which every member reads from where it last stopped.
	/// </summary>
	public class ChatConversation : IDisposable
	{
		public class ConversationMemberInfo
		{
			public string DisplayName { get; internal set; }
			public string AgentId { get; internal set; }
			public string SessionId { get; internal set; }
			/// <summary>Index of the last history entry handed to the member; -1 before the first.</summary>
			public int LastHistory { get; set; }
			/// <summary>Index of the last entry that the member said; -1 before the first.</summary>
			public int LastTransmit { get; set; }

			internal ChatEventHandler Handler;
			/// <summary>Whether the member gets its own entries back.</summary>
			internal bool Echo;
		}

		private static readonly Dictionary<string, ChatConversation> s_Conversations = new Dictionary<string, ChatConversation>(StringComparer.OrdinalIgnoreCase);

		private readonly List<ConversationMemberInfo> m_Members = new List<ConversationMemberInfo>();
		private readonly List<ChatEvent> m_History = new List<ChatEvent>();

		private ChatConversation(ChatApp application)
		{
			this.Application = application;
			this.ConversationId = Guid.NewGuid().ToString("N");
		}

		internal ChatApp Application { get; private set; }

		public string ConversationId { get; private set; }

		/// <summary>True while the conversation waits for an agent.</summary>
		public bool IsWaiting { get; set; }

		/// <summary>The members at the time of the call.</summary>
		public IList<ConversationMemberInfo> Members
		{
			get { lock (m_Members) return new List<ConversationMemberInfo>(m_Members); }
		}

		/// <summary>The whole history at the time of the call.</summary>
		public ChatEvent[] History
		{
			get { lock (m_History) return m_History.ToArray(); }
		}

		/// <summary>Every open conversation, of all applications.</summary>
		public static IEnumerable<ChatConversation> Conversations
		{
			get { lock (s_Conversations) return s_Conversations.Values.ToList(); }
		}

		public static ChatConversation NewConversation(ChatApp application)
		{
			var conversation = new ChatConversation(application);
			lock (s_Conversations)
				s_Conversations.Add(conversation.ConversationId, conversation);
			return conversation;
		}

		/// <summary>The application's open conversation of that id, or null.</summary>
		public static ChatConversation GetConversation(ChatApp application, string conversationId)
		{
			ChatConversation conversation;
			if (conversationId == null)
				return null;
			lock (s_Conversations)
				if (s_Conversations.TryGetValue(conversationId, out conversation) && conversation.Application == application)
					return conversation;
			return null;
		}

		/// <summary>
		/// Adds a member known by its session id (false when the session is already a member); an enter message
		/// becomes an Activate entry from it. With a handler, the member gets each new entry as it comes.
		/// </summary>
		public bool AddMember(string sessionId, string displayName, string agentId, string enterMessage, ChatEventHandler eventHandler, bool echo)
		{
			if (string.IsNullOrEmpty(sessionId))
				return false;

			ConversationMemberInfo member;
			lock (m_Members)
			{
				if (m_Members.Any(m => m.SessionId == sessionId))
					return false;

				member = new ConversationMemberInfo { SessionId = sessionId, DisplayName = displayName, AgentId = agentId, LastHistory = -1, LastTransmit = -1, Handler = eventHandler, Echo = echo };
				m_Members.Add(member);
			}

			if (enterMessage != null)
				Post(new ChatEvent { EventType = ChatEventType.Activate, From = member, Content = enterMessage });
			return true;
		}

		public ConversationMemberInfo GetMember(string sessionId)
		{
			lock (m_Members)
				return m_Members.FirstOrDefault(m => m.SessionId == sessionId);
		}

		/// <summary>
		/// A member says something: a negative type is a plain Say, else its low byte is the event type
		/// (Say or Whisper, which only agents read) and the rest the flags.
		/// </summary>
		public bool Say(ConversationMemberInfo member, int type, string content)
		{
			lock (m_Members)
				if (member == null || !m_Members.Contains(member))
					return false;

			var eventType = type < 0 ? ChatEventType.Say : (ChatEventType)(type & 0xFF);
			if (eventType != ChatEventType.Say && eventType != ChatEventType.Whisper)
				return false;

			var chatEvent = new ChatEvent { EventType = eventType, Flags = type < 0 ? 0 : type >> 8, From = member, Content = content ?? "" };
			Post(chatEvent);
			member.LastTransmit = chatEvent.EventIndex;
			return true;
		}

		public void RemoveMember(ConversationMemberInfo member)
		{
			RemoveMember(member, null);
		}

		/// <summary>Removes the member; a leave message is said in its name first.</summary>
		public void RemoveMember(ConversationMemberInfo member, string leaveMessage)
		{
			if (member == null)
				return;

			if (!string.IsNullOrEmpty(leaveMessage) && GetMember(member.SessionId) == member)
				Post(new ChatEvent { EventType = ChatEventType.Say, From = member, Content = leaveMessage });

			lock (m_Members)
				m_Members.Remove(member);
		}

		/// <summary>The conversation waits for an agent: a Wait entry with the message.</summary>
		public void SetWaitMessage(string message)
		{
			this.IsWaiting = true;
			Post(new ChatEvent { EventType = ChatEventType.Wait, Content = message ?? "" });
		}

		/// <summary>
		/// The entries that the session's member may read from the index on (from where it last stopped when
		/// the index is 0 or less); null for a session that is no member.
		/// </summary>
		public ChatEvent[] GetMyHistory(string sessionId, int fromIndex)
		{
			var member = GetMember(sessionId);
			if (member == null)
				return null;

			lock (m_History)
			{
				int start = fromIndex > 0 ? fromIndex : member.LastHistory + 1;
				var events = m_History.Skip(Math.Max(start, 0)).Where(e => IsVisible(member, e)).ToArray();
				member.LastHistory = m_History.Count - 1;
				return events;
			}
		}

		/// <summary>Appends the other conversation's history to this one.</summary>
		public void CopyHistory(ChatConversation source)
		{
			ChatEvent[] events;
			lock (source.m_History)
				events = source.m_History.ToArray();

			lock (m_History)
				foreach (var e in events)
					m_History.Add(new ChatEvent { EventType = e.EventType, From = e.From, To = e.To, Flags = e.Flags, Content = e.Content, EventIndex = m_History.Count });
		}

		public void Dispose()
		{
			lock (s_Conversations)
				s_Conversations.Remove(this.ConversationId);
			lock (m_Members)
				m_Members.Clear();
		}

		private static bool IsVisible(ConversationMemberInfo member, ChatEvent chatEvent)
		{
			if (chatEvent.EventType == ChatEventType.Whisper && string.IsNullOrEmpty(member.AgentId))
				return false;
			if (chatEvent.To != null && chatEvent.To != member && chatEvent.From != member)
				return false;
			return chatEvent.From != member || member.Echo;
		}

		private void Post(ChatEvent chatEvent)
		{
			lock (m_History)
			{
				chatEvent.EventIndex = m_History.Count;
				m_History.Add(chatEvent);
			}

			foreach (var member in this.Members)
			{
				if (member.Handler != null && IsVisible(member, chatEvent))
					member.Handler(this, chatEvent);
			}

			this.Application?.DispatchChatEvent(this, chatEvent);
		}
	}
}
