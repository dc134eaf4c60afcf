namespace Belnolia.DispatcherWellKnown.Service
{
	public static partial class WellKnown
	{
		/// <summary>Data keys and triggers of a contact's item (the keys the chat writes for the same values).</summary>
		public static class Contact
		{
			/// <summary>The service the contact came through (a mail contact: MailConstants.DispatcherEmailProviders).</summary>
			public const string SharedData = "_ServiceId";
			/// <summary>The contact's MediaType.</summary>
			public const string ChannelType = "_MediaType";
			public const string QueueID = "HttpQueueId";
			public const string QueuePosition = "NrPresented";
			public const string EstimatedWaiting = "QueueEstimatedWaiting";
			public const string BroadcastedQueuePosition = "NrPresentedInternal";
			public const string BroadcastedEstimatedWaiting = "InternalEstimatedWaiting";
			public const string TopOfTheQueue = "TopOfTheQueue";
			/// <summary>The contact's state, an integer as text.</summary>
			public const string State = "State";
			/// <summary>The contact's dynamic URL parameters (a NameValueCollection).</summary>
			public const string DynamicParameters = "DynamicParameters";
			/// <summary>Trigger carrying a notice about the contact (ZalriRex.Data's Enqueue, ContactDisconnected, ...).</summary>
			public const string Event = "@@ContactEvent";
		}
	}
}
