/*
 * Lock enters the monitor before returning a Holder; its Dispose clears the reference with
 * Interlocked.Exchange, so the monitor is exited at most once however often Dispose is called.
 */
using System;
using System.Threading;

namespace ZalriRex.Tools.Threading
{
	/// <summary>using (Exclusive.Lock(obj)) { ... }: holds the object's monitor for the block.</summary>
	public static partial class Exclusive
	{
		public static IDisposable Lock(object obj)
		{
			Monitor.Enter(obj);
			return new Holder(obj);
		}

		private sealed class Holder : IDisposable
		{
			private object m_Obj;

			public Holder(object obj) { m_Obj = obj; }

			public void Dispose()
			{
				object obj = Interlocked.Exchange(ref m_Obj, null);
				if (obj != null)
					Monitor.Exit(obj);
			}
		}
	}
}
