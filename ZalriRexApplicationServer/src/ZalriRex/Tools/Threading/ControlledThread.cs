using System;
using System.Threading;

namespace ZalriRex.Tools.Threading
{
	public delegate void ControlledThreadStart(ControlledThread thread);

	/// <summary>
	/// A background thread that its body can stop cleanly: the body loops on Wait(ms), which
	/// sleeps and returns false once Stop has been asked.
	/// </summary>
	public partial class ControlledThread
	{
		private readonly ControlledThreadStart m_Start;
		private readonly ManualResetEvent m_StopRequested = new ManualResetEvent(false);
		private readonly Thread m_Thread;

		public ControlledThread(ControlledThreadStart start, string name, ThreadPriority priority)
		{
			m_Start = start;
			Name = name;
			m_Thread = new Thread(Run) { Name = name, Priority = priority, IsBackground = true };
		}

		public string Name { get; private set; }
		public bool IsAlive { get { return m_Thread.IsAlive; } }

		public ControlledThread Start()
		{
			m_Thread.Start();
			return this;
		}

		/// <summary>Sleeps up to the time; true to go on, false once a stop was asked.</summary>
		public bool Wait(int milliseconds)
		{
			return !m_StopRequested.WaitOne(Math.Max(0, milliseconds));
		}

		/// <summary>Asks the body to end and waits for it up to the time.</summary>
		public void Stop(int milliseconds)
		{
			m_StopRequested.Set();
			if (m_Thread.IsAlive && Thread.CurrentThread != m_Thread)
				m_Thread.Join(Math.Max(0, milliseconds));
		}

		private void Run()
		{
			try
			{
				m_Start(this);
			}
			catch (ThreadAbortException) { }
			catch (Exception ex)
			{
				ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex, Name);
			}
		}
	}
}
