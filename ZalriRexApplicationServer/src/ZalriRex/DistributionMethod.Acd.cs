namespace ZalriRex
{
	/// <summary>How a queue's agents are ordered for its items; the values run 0..n-1 (the ACD keeps one figure per method).</summary>
	public enum DistributionMethod
	{
		LongestAvailableAgent = 0,
		LongestPresentedAgent,
		OldestQuickAgent,
	}
}
