using System;
using System.Collections.Generic;

namespace ZalriRex.Dispatcher
{
	/// <summary>What a publisher does with an item.</summary>
	public enum DisptacherAction
	{
		Add,
		Update,
		Remove,
	}

	/// <summary>How the values of a published item are kept: as they are, or each key as one single value.</summary>
	public enum DispatcherType
	{
		Default,
		SingleValue,
	}

	/// <summary>One item to publish: the action, the item (type and id) and its keys with their values.</summary>
	public partial class DispatcherPublisherArg
	{
		public DispatcherPublisherArg()
		{
		}

		public DispatcherPublisherArg(string identifier, DispatcherItemTypes itemTypes, DisptacherAction action)
		{
			Identifier = identifier;
			DispatcherItemTypes = itemTypes;
			Action = action;
		}

		public DisptacherAction Action { get; set; }
		public string Identifier { get; set; }
		public DispatcherItemTypes DispatcherItemTypes { get; set; }
		public string[] Keys { get; set; }
		public object[] Values { get; set; }
		public DispatcherType Type { get; set; }
		/// <summary>Whether the publisher reads the values back to check them after writing.</summary>
		public bool CheckResult { get; set; }
		/// <summary>Milliseconds the publisher waits after this item.</summary>
		public int ItemDelay { get; set; }
	}

	/// <summary>
	/// Publishes items to the dispatcher in the order queued: Add creates the item and writes its values,
	/// Update writes them, Remove removes the item. Queued items are written by Flush (the state machine's
	/// timer), each followed by its ItemDelay, so the event processing never waits for the dispatcher.
	/// </summary>
	public partial class DispatcherPublisher
	{
		private readonly IDispatcherClient m_Client;
		private readonly Queue<DispatcherPublisherArg> m_Queue = new Queue<DispatcherPublisherArg>();

		public DispatcherPublisher(IDispatcherClient client)
		{
			m_Client = client;
		}

		public bool AddToQueue(DispatcherPublisherArg arg)
		{
			if (arg == null || string.IsNullOrEmpty(arg.Identifier))
				return false;
			lock (m_Queue)
				m_Queue.Enqueue(arg);
			return true;
		}

		public int GetQueueCount()
		{
			lock (m_Queue)
				return m_Queue.Count;
		}

		/// <summary>Writes every queued item; answers how many were written.</summary>
		public int Flush()
		{
			int count = 0;
			while (true)
			{
				DispatcherPublisherArg arg;
				lock (m_Queue)
				{
					if (m_Queue.Count == 0)
						return count;
					arg = m_Queue.Dequeue();
				}
				Publish(arg);
				count++;
				if (arg.ItemDelay > 0)
					System.Threading.Thread.Sleep(arg.ItemDelay);
			}
		}

		private void Publish(DispatcherPublisherArg arg)
		{
			DispatcherClient client = m_Client as DispatcherClient;
			switch (arg.Action)
			{
				case DisptacherAction.Remove:
					if (client != null)
						client.RemoveItem(arg.DispatcherItemTypes, arg.Identifier);
					return;
				case DisptacherAction.Add:
					if (client != null)
						client.AddItem(arg.DispatcherItemTypes, arg.Identifier);
					break;
			}
			if (arg.Keys != null && arg.Values != null && arg.Keys.Length > 0)
				m_Client.SetItemData(arg.DispatcherItemTypes, arg.Identifier, arg.Keys, arg.Values);
		}
	}

	public static partial class DispatcherExtensions
	{
		/// <summary>
		/// Trigger fired on the contact's item by SetContactFinished; its argument is { communication duration,
		/// qualification id, enqueue time, wrapup, preview, on hold, queue, online and hold durations }.
		/// </summary>
		public const string ContactFinishedTrigger = "@@ContactFinished";

		/// <summary>Tells the dispatcher's clients that the contact is finished, with its timings.</summary>
		public static bool SetContactFinished(this DispatcherClient client, string contactId, TimeSpan comDuration, string qualificationId, DateTime enqueueTime,
			TimeSpan wrapup, TimeSpan preview, TimeSpan onHold, TimeSpan queue, TimeSpan online, TimeSpan hold)
		{
			return client.TriggerItem(DispatcherItemTypes.Contact, contactId, ContactFinishedTrigger,
				new object[] { comDuration, qualificationId, enqueueTime, wrapup, preview, onHold, queue, online, hold });
		}
	}
}
