namespace ZalriRex.Dispatcher
{
	/// <summary>Triggers on an agent's item.</summary>
	public static partial class ChannelEmployee
	{
		/// <summary>The agent's contact (argument: its id) was disconnected.</summary>
		public const string DisconnectContact = "@@DisconnectContact";
	}
}

namespace ZalriRex.ApplicationServer.Threading
{
	/// <summary>Triggers on a contact's item about the work on it.</summary>
	public static partial class Work
	{
		/// <summary>The processing of the contact is over.</summary>
		public const string EndOfProcess = "@@EndOfProcess";
	}
}
