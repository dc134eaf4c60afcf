namespace Belnolia.Applications.AgentExtensions
{
	/// <summary>Names shared by the agent extension functions.</summary>
	public static class AgentEx
	{
		public static class WellKnown
		{
			/// <summary>The media of the chat functions; also their monitoring category.</summary>
			public const string MediaType = "Chat";
		}
	}
}

namespace Belnolia.AgentExtensions.Chat
{
	public static class WellKnown
	{
		/// <summary>Separates the agent ids of one value, e.g. the addressees of a SayReceived trigger.</summary>
		public const string MultipleValueSeparator = ";";
	}
}
