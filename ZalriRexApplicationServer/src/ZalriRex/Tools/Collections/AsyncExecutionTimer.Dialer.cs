using System.Threading;

namespace ZalriRex.Tools.Collections
{
	/// <summary>Called once a timer's delay is over, with the state it was added with.</summary>
	public delegate void AsyncExecutionTimeoutDelegate(object state);

	/// <summary>Runs delegates on the thread pool once their delay is over.</summary>
	public partial class AsyncExecutionTimer
	{
		public static readonly AsyncExecutionTimer Global = new AsyncExecutionTimer();

		/// <summary>Runs callback(state) after delay milliseconds; key names the entry for its owner and may be null.</summary>
		public void Add(object key, object state, int delay, AsyncExecutionTimeoutDelegate callback)
		{
			Timer timer = null;
			timer = new Timer(s =>
			{
				timer.Dispose();
				callback(s);
			}, state, Timeout.Infinite, Timeout.Infinite);
			timer.Change(delay < 0 ? 0 : delay, Timeout.Infinite);
		}
	}
}
