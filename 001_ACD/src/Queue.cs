using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using ZalriRex;

/// <summary>
/// The ACD's runtime queue: the items waiting in it, the agents counted for it on the last
/// distribution pass, and its wait times. An admin queue gives one; every agent has its own,
/// under the agent's id. The served waits (its EWT history) survive a restart through Save/Load.
/// </summary>
sealed class Queue
{
	private readonly object syncRoot = new object();
	private readonly List<Interaction> items = new List<Interaction>();
	private readonly List<KeyValuePair<DateTime, float>> servedWaits = new List<KeyValuePair<DateTime, float>>();
	private A.B profit;
	private int defaultServiceTime;
	private int historyDuration;
	private int historyLength;
	private int minEwt;
	private int maxEwt;
	// Counted during a pass; ClearCounters publishes them as the last pass's counts.
	private int logged, voice, mail, chat;
	private int lastLogged, lastVoice, lastMail, lastChat;

	/// <summary>
	/// historyDuration (minutes) and historyLength bound the served waits that the estimated wait
	/// time averages; the estimate stays within minEwt and maxEwt seconds. owner is not used (callers pass null).
	/// </summary>
	internal void Init(string id, string description, MediaType media, object owner, A.B profitEvaluator, int serviceTime, int historyDuration, int historyLength, int minEwt, int maxEwt, bool highPriority, DistributionMethod channel, bool isAgentQueue)
	{
		Id = id;
		Description = description;
		Media = media;
		profit = profitEvaluator;
		defaultServiceTime = serviceTime;
		this.historyDuration = historyDuration;
		this.historyLength = historyLength;
		this.minEwt = minEwt;
		this.maxEwt = maxEwt;
		HighPriority = highPriority;
		Channel = channel;
		IsAgentQueue = isAgentQueue;
	}

	internal void Update(ZalriRex.Admin.Queue queue)
	{
		Init(queue.Id, queue.Description, queue.Type, null, new A.B(queue.TimeDependentProfitEvaluator), queue.EWTDefaultServiceTime, queue.EWTHistoryDuration, queue.EWTHistoryLength, queue.MinAllowedEWT, queue.MaxAllowedEWT, queue.HighPriority, queue.DistributionMethodValue, IsAgentQueue);
	}

	internal void Update(ZalriRex.Admin.Agent agent)
	{
		Description = agent.Account;
	}

	internal string Id { get; private set; }
	internal string Description { get; private set; }
	internal MediaType Media { get; private set; }
	internal bool HighPriority { get; private set; }
	internal DistributionMethod Channel { get; private set; }
	internal bool IsAgentQueue { get; private set; }
	/// <summary>Deleted in the admin data while items still wait in it: it goes once the last one leaves.</summary>
	internal bool Removed { get; set; }
	internal object SyncRoot { get { return syncRoot; } }
	/// <summary>Changed on the manager thread only, under SyncRoot.</summary>
	internal IList<Interaction> Items { get { return items; } }
	internal float AverageWaitTime { get; private set; }
	internal float EstimatedWaitTime { get; private set; }

	/// <summary>Agents available on the last pass for the queue's media (all media for a queue of none or several).</summary>
	internal int AgentsAvailable
	{
		get
		{
			if (Media == MediaType.Voice)
				return lastVoice;
			if (Media == MediaType.Email)
				return lastMail;
			if (Media == MediaType.Chat)
				return lastChat;
			return lastVoice + lastMail + lastChat;
		}
	}

	/// <summary>Agents logged on to the queue on the last pass and not available for it.</summary>
	internal int AgentsBusy
	{
		get { return Math.Max(0, lastLogged - AgentsAvailable); }
	}

	internal void AddLoggedAgent() { logged++; }
	internal void AddVoiceAgents(int count) { voice += count; }
	internal void AddMailAgents(int count) { mail += count; }
	internal void AddChatAgents(int count) { chat += count; }

	internal void ClearCounters()
	{
		lock (syncRoot)
		{
			lastLogged = logged;
			lastVoice = voice;
			lastMail = mail;
			lastChat = chat;
			logged = voice = mail = chat = 0;
		}
	}

	/// <summary>The rank an item gains from its wait.</summary>
	internal float Profit(float waitSeconds)
	{
		return profit == null ? 0f : profit.A(waitSeconds);
	}

	internal void Add(Interaction item)
	{
		lock (syncRoot)
			items.Add(item);
	}

	/// <summary>Takes the item out; an item that was offered adds its wait to the EWT history.</summary>
	internal void Remove(Interaction item, DateTime now)
	{
		lock (syncRoot)
		{
			if (!items.Remove(item) || !item.Offered)
				return;
			servedWaits.Add(new KeyValuePair<DateTime, float>(now, (float)now.Subtract(item.QueuedSince).TotalSeconds));
			while (servedWaits.Count > Math.Max(1, historyLength))
				servedWaits.RemoveAt(0);
		}
	}

	/// <summary>
	/// Ids of the waiting items past their limit (seconds; 0 = none): by their wait, or, when the ACD
	/// overflows on the EWT, by their wait plus the queue's estimated wait time.
	/// </summary>
	internal string[] ExpireItems(DateTime now)
	{
		lock (syncRoot)
			return items.Where(i => i.Limit > 0 && !i.Offered && i.Status == default(A.Y)
					&& (float)now.Subtract(i.QueuedSince).TotalSeconds + (i.Owner.MaxWaitOverflowUsesEWT ? EstimatedWaitTime : 0f) > i.Limit)
				.Select(i => i.Id).ToArray();
	}

	/// <summary>
	/// Sets the items' waits at the pass time, the average wait, and the estimated wait time: the
	/// mean of the served waits of the last historyDuration minutes, or without any the default
	/// service time for each item per available agent, kept within the allowed range. The items are
	/// told their new place when it changed.
	/// </summary>
	internal void UpdateWaitTimes(DateTime now)
	{
		lock (syncRoot)
		{
			foreach (Interaction item in items)
				item.WaitTime = (float)now.Subtract(item.QueuedSince).TotalSeconds;
			AverageWaitTime = items.Count == 0 ? 0f : items.Average(i => i.WaitTime);
			float[] recent = servedWaits.Where(w => historyDuration <= 0 || now.Subtract(w.Key).TotalMinutes <= historyDuration).Select(w => w.Value).ToArray();
			float ewt = recent.Length > 0 ? recent.Average() : (float)defaultServiceTime * items.Count / Math.Max(1, AgentsAvailable);
			if (maxEwt > 0)
				ewt = Math.Min(ewt, maxEwt);
			EstimatedWaitTime = Math.Max(ewt, minEwt);
			List<Interaction> order = items.OrderByDescending(i => i.Rank).ThenBy(i => i.QueuedSince).ToList();
			for (int position = 0; position < order.Count; position++)
				order[position].SetPosition(position + 1, order.Count);
		}
	}

	/// <summary>Folder of the saved queues, beside the program.</summary>
	internal static string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "queues");

	private static string FileOf(string id)
	{
		return Path.Combine(Folder, Uri.EscapeDataString(id) + ".queue");
	}

	/// <summary>The saved queue of that id with its EWT history, or null when none was saved.</summary>
	internal static Queue Load(string id)
	{
		string file = FileOf(id);
		if (!File.Exists(file))
			return null;
		Queue queue = new Queue();
		foreach (string line in File.ReadAllLines(file))
		{
			string[] parts = line.Split(' ');
			if (parts.Length == 2)
				queue.servedWaits.Add(new KeyValuePair<DateTime, float>(DateTime.FromBinary(long.Parse(parts[0], CultureInfo.InvariantCulture)), float.Parse(parts[1], CultureInfo.InvariantCulture)));
		}
		return queue;
	}

	internal static void Save(Queue queue)
	{
		Directory.CreateDirectory(Folder);
		lock (queue.syncRoot)
			File.WriteAllLines(FileOf(queue.Id), queue.servedWaits.Select(w => w.Key.ToBinary().ToString(CultureInfo.InvariantCulture) + " " + w.Value.ToString("R", CultureInfo.InvariantCulture)));
	}
}
