namespace ZalriRex.Dispatcher
{
	public partial class AgentMediaAvailability
	{
		/// <summary>The fourth value as the ACD reads it for a media made unavailable: the reason (2 = end of day).</summary>
		public int Reason { get { return Capacity; } }
	}
}
