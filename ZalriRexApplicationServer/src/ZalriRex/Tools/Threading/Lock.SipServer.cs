/*
 * TryEnter takes the monitor first. Only then, under the s_Owners lock, does it record the holding
 * thread, a nesting count and the first entry's reason, plus its stack when KeepStackTrace is set.
 * Leave counts down, drops the record at zero and exits the monitor. s_Owners is never held while
 * waiting for a monitor, so the report methods cannot block on a deadlocked object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZalriRex.Tools.Threading
{
	/// <summary>
	/// Monitor locks taken with a reason and a timeout, that remember who holds which object so a
	/// suspected deadlock can be reported (with the owner's stack when KeepStackTrace is set).
	/// </summary>
	public static partial class Lock
	{
		private class Owner
		{
			public int ThreadId;
			public int Count;
			public string Reason;
			public string Stack;
		}

		private static readonly Dictionary<object, Owner> s_Owners = new Dictionary<object, Owner>();

		public static bool KeepStackTrace { get; set; }

		public static bool TryEnter(object obj, string reason, int millisecondsTimeout)
		{
			if (!Monitor.TryEnter(obj, millisecondsTimeout))
				return false;
			lock (s_Owners)
			{
				Owner owner;
				// Re-entry by the holding thread only counts, keeping the first reason and stack.
				if (s_Owners.TryGetValue(obj, out owner) && owner.ThreadId == Thread.CurrentThread.ManagedThreadId)
					owner.Count++;
				else
					s_Owners[obj] = new Owner { ThreadId = Thread.CurrentThread.ManagedThreadId, Count = 1, Reason = reason, Stack = KeepStackTrace ? new StackTrace(1).ToString() : null };
			}
			return true;
		}

		public static void Leave(object obj)
		{
			lock (s_Owners)
			{
				Owner owner;
				// Two TryEnter calls by one thread need two Leave calls before the record goes.
				if (s_Owners.TryGetValue(obj, out owner) && --owner.Count <= 0)
					s_Owners.Remove(obj);
			}
			Monitor.Exit(obj);
		}

		public static string GetLockOwnerStackString(object obj)
		{
			lock (s_Owners)
			{
				Owner owner;
				if (!s_Owners.TryGetValue(obj, out owner))
					return "No owner";
				return string.Format("Thread {0} ({1}){2}", owner.ThreadId, owner.Reason, owner.Stack == null ? "" : ": " + owner.Stack);
			}
		}

		public static string GetAllLockString(object obj)
		{
			StringBuilder sb = new StringBuilder();
			lock (s_Owners)
			{
				// The "* " marks obj; every other held object is shown only by its type name.
				foreach (KeyValuePair<object, Owner> pair in s_Owners)
					sb.AppendFormat("{0}{1}: thread {2} ({3})\n", pair.Key == obj ? "* " : "", pair.Key.GetType().Name, pair.Value.ThreadId, pair.Value.Reason);
			}
			return sb.ToString();
		}
	}
}
