namespace Belnolia.DispatcherWellKnown.Service
{
	/// <summary>Ids of the dispatcher's service items and the triggers that the chat and mail services fire.</summary>
	public static partial class WellKnown
	{
		public static class HttpChat
		{
			public const string ServiceId = "Belnolia.Service.HttpChat";

			public static class Events
			{
				public const string ContactIsUpdated = "Belnolia.HttpChat.ContactIsUpdated";
				public const string ContactGone = "Belnolia.HttpChat.ContactGone";
			}
		}

		public static class Pop3
		{
			public const string ServiceId = "Belnolia.Service.Pop3";
		}
	}
}
