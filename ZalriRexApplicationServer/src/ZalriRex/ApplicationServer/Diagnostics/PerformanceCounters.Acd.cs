using System;
using System.Linq;
using System.Reflection;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
	/// <summary>The ACD's licence counters: Licenses and LicensesInUse.</summary>
	public static partial class AcdCounters
	{
		/// <summary>Sets the owner's counter fields of those names (any access) to counters of the instance.</summary>
		public static void Bind(object owner, string instance, bool create)
		{
			AcdCounterBinding.Bind(owner, "ACD", instance, create, "Licenses", "LicensesInUse");
		}
	}

	/// <summary>The ACD's waiting counters: ContactsWaiting.</summary>
	public static partial class AcdWaitingCounters
	{
		public static void Bind(object owner, string instance, bool create)
		{
			AcdCounterBinding.Bind(owner, "ACD Waiting", instance, create, "ContactsWaiting");
		}
	}

	internal static class AcdCounterBinding
	{
		/// <summary>The counters are kept in memory, so there is no category to create whatever create says.</summary>
		internal static void Bind(object owner, string category, string instance, bool create, params string[] names)
		{
			foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (field.FieldType != typeof(PerformanceCounter) || !names.Contains(field.Name))
					continue;
				field.SetValue(owner, new PerformanceCounter(category, field.Name, instance));
			}
		}
	}
}
