using System;
using System.Collections.Generic;
using System.Linq;

using ZalriRex;
using ZalriRex.Dispatcher;

/// <summary>
/// A dispatcher queue item waiting in an ACD queue until it is offered to an agent. Built on the
/// manager thread by CompleteQueues, which also takes it out again (Detach).
/// </summary>
sealed class Interaction
{
	private readonly ZalriRex.ACD.ACD acd;
	private readonly ZalriRex.ACD.ACD.DispatcherNotifier notifier;
	private readonly Queue queue;
	private readonly List<A.D> tiers;
	private readonly Dictionary<string, string> attributes;
	private int position;

	/// <summary>
	/// prioritySetting, or else otherPriority, is the first priority (-1 = not given). agentLabel
	/// names the agent the item waits for during preferredTime seconds (-1: it waits for nobody).
	/// limit is the wait in seconds after which the item expires (0 = none).
	/// </summary>
	internal Interaction(ZalriRex.ACD.ACD acd, ZalriRex.ACD.ACD.DispatcherNotifier notifier, string id, MediaType media, Queue queue, float serviceTime, DateTime since, string source, List<A.D> tiers, Dictionary<string, string> attributes, string label, int prioritySetting, int otherPriority, string agentLabel, int preferredTime, int limit)
	{
		this.acd = acd;
		this.notifier = notifier;
		this.queue = queue;
		this.tiers = tiers ?? new List<A.D>();
		this.attributes = attributes ?? new Dictionary<string, string>();
		Id = id;
		Media = media;
		ServiceTime = serviceTime;
		QueuedSince = since;
		LocationId = source;
		DistributionKey = label;
		Priority = prioritySetting >= 0 ? prioritySetting : Math.Max(otherPriority, 0);
		TargetAgents = string.IsNullOrEmpty(agentLabel) ? null : new List<string> { agentLabel };
		PreferredWaitTime = preferredTime;
		Limit = limit;
		WaitTime = (float)DateTime.Now.Subtract(since).TotalSeconds;
		queue.Add(this);
	}

	internal ZalriRex.ACD.ACD Owner { get { return acd; } }
	internal string Id { get; private set; }
	internal MediaType Media { get; private set; }
	internal float ServiceTime { get; private set; }
	internal DateTime QueuedSince { get; private set; }
	/// <summary>Where the item comes from, for the location costs.</summary>
	internal string LocationId { get; private set; }
	/// <summary>The item's label: agents whose distribution key equals it take it first.</summary>
	internal string DistributionKey { get; private set; }
	internal int Priority { get; set; }
	internal IList<string> TargetAgents { get; private set; }
	internal float PreferredWaitTime { get; private set; }
	internal int Limit { get; private set; }
	/// <summary>Seconds waited, as of the last pass.</summary>
	internal float WaitTime { get; set; }
	internal A.Y Status { get; set; }
	internal bool Offered { get; set; }
	internal AgentRecord DistributedTo { get; set; }

	/// <summary>Priority plus what the queue's profit gives for the wait.</summary>
	internal float Rank
	{
		get { return Priority + queue.Profit(WaitTime); }
	}

	/// <summary>Not offered and in the default status: an agent may still pick it.</summary>
	internal bool Pickable
	{
		get { return !Offered && Status == default(A.Y); }
	}

	/// <summary>The skill of the first tier.</summary>
	internal string MainSkill
	{
		get { return tiers.Count > 0 ? tiers[0].Id : null; }
	}

	/// <summary>
	/// How well the agent fits the item's skill needs at its wait: for each skill the tier with the
	/// latest start that applies gives the level needed. -1 when the agent lacks one; else the sum of
	/// the levels the agent has beyond those needed (0 for an item with no needs).
	/// </summary>
	internal float GetAffinity(AgentRecord agent, A.X mode)
	{
		float affinity = 0f;
		foreach (IGrouping<string, A.D> skill in tiers.Where(t => t.AppliesAt(WaitTime)).GroupBy(t => t.Id))
		{
			A.D tier = skill.OrderByDescending(t => t.From).First();
			float level = agent.GetSkillLevel(tier.Id);
			if (level < tier.Level)
				return -1f;
			affinity += level - tier.Level;
		}
		return affinity;
	}

	/// <summary>
	/// Tells the item's owner (and, when the item's attributes say so, the agent) that the agent was
	/// chosen: the event and item type named by the attributes, else the default event on the queue
	/// item. False when the item is gone or nobody takes the trigger.
	/// </summary>
	internal bool Offer(string agentId, string reason)
	{
		string eventName;
		string typeName;
		DispatcherItemTypes type = DispatcherItemTypes.Queue;
		if (attributes.TryGetValue(A.NB.A(426), out eventName) && !string.IsNullOrEmpty(eventName))
		{
			if (attributes.TryGetValue(A.NB.A(475), out typeName) && typeName != null)
				type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), typeName);
		}
		else
			eventName = A.NB.A(532);
		return notifier.SetAndTriggerItem(type, eventName, Id, agentId, reason);
	}

	/// <summary>
	/// Takes the item out of its queue. Returns the queue when it was deleted in the admin data and
	/// this was its last item, so that the ACD drops it too.
	/// </summary>
	internal Queue Detach()
	{
		queue.Remove(this, DateTime.Now);
		lock (queue.SyncRoot)
			return queue.Removed && queue.Items.Count == 0 ? queue : null;
	}

	/// <summary>Publishes the item's place in its queue when it changed and the ACD sends queue positions.</summary>
	internal void SetPosition(int place, int count)
	{
		if (place == position)
			return;
		position = place;
		if (acd.SendQueuePositionChanged)
			notifier.SetQueueCounters(Id, place.ToString(), place, count);
	}
}
