namespace ZalriRex.ACD
{
	/// <summary>
	/// Optional hook handed to the ACD: may rewrite the four sort values (level, wait, bonus, penalty)
	/// of each offer of an item to an agent before the offers are ranked.
	/// </summary>
	public interface IDistributionKeysEvaluator
	{
		void Evaluate(string agentId, string itemId, ref int level, ref float wait, ref float bonus, ref float penalty);
	}
}
