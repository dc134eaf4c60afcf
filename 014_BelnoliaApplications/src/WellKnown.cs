namespace Belnolia.Applications
{
	/// <summary>
	/// The names that the web chat uses: query keys (lower case, since ChatApp lower-cases the keys it reads),
	/// their values, the session keys and the application's setting names.
	/// </summary>
	public static class WellKnown
	{
		public static class Command
		{
			/// <summary>The query key that names the command; also the setting with the query that resumes a conversation.</summary>
			public const string ForceHost = "cmd";
			public const string BeginConversation = "begin";
			public const string JoinConversation = "join";
			public const string LoopEvents = "say";
			public const string RecvEvents = "recv";
			public const string EndSession = "end";
			public const string CancelWait = "cancel";
			/// <summary>A posted line that makes the member read the history again from the start.</summary>
			public const string ResetMember = "reset";
			/// <summary>A posted line by which the member leaves the conversation.</summary>
			public const string BeginSessionCommand = "leave";
			/// <summary>The agent id of the member that begins or joins.</summary>
			public const string ConversationId = "agent";
			public const string ConversationMode = "mode";
			public const string Redirect = "redirect";
			public const string ResponseFormat = "format";
			public const string SendEventType = "type";
			public const string SendEventContent = "text";
			public const string GetEventsIndex = "index";
			public const string EncodedData = "encoding";
		}

		public static class MessageEncoding
		{
			/// <summary>Posted lines are JavaScript-escaped.</summary>
			public const string Uri = "uri";
		}

		public static class Session
		{
			public const string Active = "chat.active";
			public const string ClientGUID = "client";
		}

		public static class Url
		{
			public const string ConversationId = "id";
			public const string ClientGUID = "client";
			public const string ContentType = "text/plain";
		}

		public static class Settings
		{
			public const string Root = "webroot";
			public const string DefaultPage = "defaultpage";
			public const string ChatPage = "chatpage";
			public const string LoginPage = "loginpage";
			/// <summary>Also the query key of the visitor's name.</summary>
			public const string Name = "name";
			/// <summary>Also the query key of the page that a joining member goes to.</summary>
			public const string RedirectTo = "redirectto";
			public const string Waiting = "waiting";
			public const string WaitingTransferred = "waitingtransferred";
			public const string QueuedPageLeave = "queuedpageleave";
			public const string QueuedPageLeaveBy = "queuedpageleaveby";
			public const string QueuedPageName = "queuedpagename";
			public const string LeavedPage = "leavedpage";
			public const string SayToCustomerPage = "saytocustomerpage";
			public const string TransferredPage = "transferredpage";
			public const string MemberNameFormat = "membernameformat";
		}
	}
}
