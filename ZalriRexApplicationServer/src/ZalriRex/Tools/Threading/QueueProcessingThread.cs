/*
 * Enqueue stores each item with its handler and pulses the queue. Run, on one background thread,
 * waits on the queue's monitor and takes items in order. It runs each handler outside the lock, so
 * producers never wait on a handler and a handler may enqueue more. A handler's exception is
 * logged under the thread's name and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalriRex.Tools.Threading
{
	/// <summary>
	/// One thread that handles queued items in order, each by the handler given with it or by the
	/// thread's own handler.
	/// </summary>
	public partial class QueueProcessingThread
	{
		private readonly Queue<KeyValuePair<object, Action<object>>> m_Queue = new Queue<KeyValuePair<object, Action<object>>>();
		private readonly Action<object> m_Handler;
		private Thread m_Thread;
		private bool m_Stopping;

		public QueueProcessingThread(string name) : this(null, name, ThreadPriority.Normal) { }

		public QueueProcessingThread(Action<object> handler, string name) : this(handler, name, ThreadPriority.Normal) { }

		public QueueProcessingThread(Action<object> handler, string name, ThreadPriority priority)
		{
			m_Handler = handler;
			Name = name;
			Priority = priority;
		}

		public string Name { get; private set; }
		public ThreadPriority Priority { get; set; }

		public int Count
		{
			get { lock (m_Queue) return m_Queue.Count; }
		}

		public QueueProcessingThread Start()
		{
			lock (m_Queue)
			{
				// Starting a running instance does nothing; after Stop, a new thread is made.
				if (m_Thread != null)
					return this;
				m_Stopping = false;
				m_Thread = new Thread(Run) { Name = Name, Priority = Priority, IsBackground = true };
			}
			m_Thread.Start();
			return this;
		}

		public void Enqueue(object item) { Enqueue(item, null); }

		public void Enqueue(object item, Action<object> handler)
		{
			lock (m_Queue)
			{
				// The handler is fixed at enqueue time; with neither given, the item is later
				// dequeued and dropped.
				m_Queue.Enqueue(new KeyValuePair<object, Action<object>>(item, handler ?? m_Handler));
				Monitor.Pulse(m_Queue);
			}
		}

		/// <summary>Lets the thread finish the items already queued, then ends it.</summary>
		public void Stop()
		{
			Thread thread;
			lock (m_Queue)
			{
				m_Stopping = true;
				Monitor.PulseAll(m_Queue);
				thread = m_Thread;
				m_Thread = null;
			}
			// Skipped on the worker itself, which cannot wait for its own end; other callers wait
			// up to 10 seconds.
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join(10000);
		}

		private void Run()
		{
			while (true)
			{
				KeyValuePair<object, Action<object>> next;
				lock (m_Queue)
				{
					while (m_Queue.Count == 0 && !m_Stopping)
						Monitor.Wait(m_Queue);
					// Reached with an empty queue only once stopping, so everything queued before
					// Stop still runs.
					if (m_Queue.Count == 0)
						return;
					next = m_Queue.Dequeue();
				}
				try
				{
					next.Value?.Invoke(next.Key);
				}
				catch (Exception ex)
				{
					ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex, Name);
				}
			}
		}
	}
}
