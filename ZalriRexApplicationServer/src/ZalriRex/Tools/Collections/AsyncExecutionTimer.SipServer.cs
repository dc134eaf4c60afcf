using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalriRex.Tools.Collections
{
	/// <summary>Runs actions once their time has come, each on the thread pool; a pending one can be removed. It ticks only while something is pending.</summary>
	public partial class AsyncExecutionTimer : IDisposable
	{
		private readonly object m_Sync = new object();
		private readonly SortedList<long, List<Action>> m_Due = new SortedList<long, List<Action>>();
		private readonly Timer m_Timer;

		public AsyncExecutionTimer()
		{
			m_Timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>Runs the action after the delay; dispose the result to cancel it.</summary>
		public IDisposable Add(int delayMilliseconds, Action action)
		{
			long due = DateTime.UtcNow.AddMilliseconds(delayMilliseconds).Ticks;
			Entry entry = new Entry(this, due, action);
			lock (m_Sync)
			{
				List<Action> list;
				if (!m_Due.TryGetValue(due, out list))
					m_Due.Add(due, list = new List<Action>());
				list.Add(entry.Run);
				if (m_Due.Count == 1 && list.Count == 1)
					m_Timer.Change(20, 20);
			}
			return entry;
		}

		private class Entry : IDisposable
		{
			private readonly Action m_Action;
			private int m_Cancelled;
			public Entry(AsyncExecutionTimer owner, long due, Action action) { m_Action = action; }
			public void Run() { if (Interlocked.Exchange(ref m_Cancelled, 1) == 0) m_Action(); }
			public void Dispose() { Interlocked.Exchange(ref m_Cancelled, 1); }
		}

		private void Tick(object state)
		{
			List<Action> ready = new List<Action>();
			long now = DateTime.UtcNow.Ticks;
			lock (m_Sync)
			{
				while (m_Due.Count > 0 && m_Due.Keys[0] <= now)
				{
					ready.AddRange(m_Due.Values[0]);
					m_Due.RemoveAt(0);
				}
				if (m_Due.Count == 0)
					m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
			foreach (Action action in ready)
				ThreadPool.QueueUserWorkItem(_ => action());
		}

		public void Dispose()
		{
			m_Timer.Dispose();
		}
	}
}
