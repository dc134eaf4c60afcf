/*
 * Defines the supervised objects that the statistics report (queues, inbound and outbound
 * activities, teams, campaigns) and how they turn into text for the dispatcher. Each class
 * deriving from DispatcherValues is flattened by reflection: its public value-type and string
 * fields become one string array under its DispatcherKey. Fields holding classes, such as
 * RealTime, History, Production and the id lists, are left out of that array and are reported as
 * objects of their own. Production stands apart as a fixed array of doubles indexed by
 * SupProduction, so adding or reordering enum members changes both the length and the positions of
 * its output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ZalriRex.Data;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{
	/// <summary>
	/// A part of a supervised object as the dispatcher shows it: one key (a two-letter kind and the part's
	/// name) and the values of the part's public fields in their declared order.
	/// </summary>
	public abstract class DispatcherValues
	{
		/// <summary>
		/// Built from the runtime type, not the declaring one; e.g. a QueueHistory gives
		/// "S.QueueHistory". It holds no id, so all instances of a type share it.
		/// </summary>
		public virtual string DispatcherKey
		{
			get { return "S." + GetType().Name; }
		}

		public string[] ToDispatcherValueArray()
		{
			// Enums, bools, numbers, TimeSpan and DateTime count as value types. For a Queue this
			// yields Id, Description, GroupKey, SupGroup and Type; the RealTime and History
			// objects are left out.
			return GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
				.Where(f => f.FieldType.IsValueType || f.FieldType == typeof(string))
				.Select(f => Text(f.GetValue(this))).ToArray();
		}

		/// <summary>The counters only (numbers and times), for the peak values.</summary>
		public string[] ToDispatcherPeakValueArray()
		{
			// Keeps only int, long and TimeSpan fields. For an Inbound that is
			// Sla_PercentageHandledInTime, Sla_PercentageToHandle, Sla_Time and Sla_Mode, because
			// strings, the enum and the bool are dropped.
			return GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
				.Where(f => f.FieldType == typeof(int) || f.FieldType == typeof(long) || f.FieldType == typeof(TimeSpan))
				.Select(f => Text(f.GetValue(this))).ToArray();
		}

		/// <summary>
		/// A TimeSpan becomes whole seconds, truncated toward zero (2 min 5.9 s gives "125"), and a
		/// DateTime becomes round-trip "o" text. Anything else is formatted with the invariant
		/// culture, so 1.5 stays "1.5", and a null field gives "".
		/// </summary>
		internal static string Text(object value)
		{
			if (value is TimeSpan)
				return ((long)((TimeSpan)value).TotalSeconds).ToString(CultureInfo.InvariantCulture);
			if (value is DateTime)
				return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
			return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
		}
	}

	public enum SupProduction
	{
		/// <summary>
		/// Each member's default number is its index into Production's array, so this order is the
		/// order of Production's output.
		/// </summary>
		CompletedContacts, CompletedContactsTime, QualifiedCount, ArguedCount, PositiveCount, NegativeCount, PositiveSum, NegativeSum,
		NotQualifiedCount, AgentHandledCount,
		DialingActionTime, DialingActionArgTime, DialingActionPosTime, DialingActionNegTime,
		OnlineActionTime, OnlineActionArgTime, OnlineActionPosTime, OnlineActionNegTime,
		OnHoldActionTime, OnHoldActionArgTime, OnHoldActionPosTime, OnHoldActionNegTime,
		WrapUpActionTime, WrapUpActionArgTime, WrapUpActionPosTime, WrapUpActionNegTime,
	}

	/// <summary>The production figures of an object (counts, sums and times in seconds), by SupProduction.</summary>
	public class Production
	{
		/// <summary>
		/// One slot per enum member, 26 here. This relies on the members keeping default numbering
		/// from 0 with no gaps.
		/// </summary>
		private readonly double[] m_Values = new double[Enum.GetValues(typeof(SupProduction)).Length];

		public string KeyName
		{
			get { return "S.Production"; }
		}

		public void AddOneToValue(SupProduction item)
		{
			// A SupProduction value outside the enum's range throws IndexOutOfRangeException here.
			m_Values[(int)item]++;
		}

		public void AddToValue(double value, SupProduction item)
		{
			m_Values[(int)item] += value;
		}

		public void AddToValue(TimeSpan value, SupProduction item)
		{
			// Fractional seconds are kept: 1500 ms adds 1.5.
			m_Values[(int)item] += value.TotalSeconds;
		}

		public string[] GetDispatcherValues()
		{
			// Returns every slot, zero or not, in enum order; e.g. after one
			// AddOneToValue(QualifiedCount), index 2 is "1".
			return m_Values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray();
		}

		public string[] GetPeakValues()
		{
			// Peak values are simply the current totals.
			return GetDispatcherValues();
		}
	}

	public class QueueRealTime : DispatcherValues
	{
		public int Waiting;
		public long OldestEnqueue;
		public int AgentInReady;
	}

	public class QueueHistory : DispatcherValues
	{
		public TimeSpan MaxWaitingTime;
		public int MaxQueueSize;
		public int Received;
		public TimeSpan ReceivedTime;
		public int Abandoned;
		public TimeSpan AbandonedTime;
		public int Processed;
		public TimeSpan ProcessedTime;
		public int ProcessedOverflow;
		public TimeSpan ProcessedOverflowTime;
		public int ProcessedDirect;
		public TimeSpan ProcessedDirectTime;
		public int ProcessedWaiting;
		public TimeSpan ProcessedWaitingTime;
		public int Sla_HandledInTime;
		public int Sla_RatioToHandle;
		public int Sla_RatioHandledInTime;
	}

	/// <summary>A supervised queue.</summary>
	public class Queue : DispatcherValues
	{
		public string Id;
		public string Description;
		public string GroupKey;
		public string SupGroup;
		public QueueType Type;
		/// <summary>
		/// As class-typed fields, RealTime and History are not part of Queue's own arrays; each
		/// reports through its own DispatcherKey.
		/// </summary>
		public QueueRealTime RealTime = new QueueRealTime();
		public QueueHistory History = new QueueHistory();
	}

	/// <summary>Real-time figures of an activity (inbound or outbound).</summary>
	public class ActivityRealTime : DispatcherValues
	{
		public int SystemPreprocessing;
		public int Ivr;
		public int Waiting;
		public int Online;
		public int WrapUp;
		public int Transfer;
		public int Closing;
		public int ActiveContacts;
		public int Overflowing;
		public long OldestEnqueue;
		public int AgentInReady;
		public int ContactMsgSend;
		public int ContactMsgReceived;
		public int Preview;
		public int ActiveTargetedCallbacks;
	}

	public class InboundHistory : DispatcherValues
	{
		public int Receieved;
		public TimeSpan ReceievedTime;
		public int EndInSystemProcessing;
		public TimeSpan EndInSystemProcessingTime;
		public int EndInIvr;
		public TimeSpan EndInIvrTime;
		public int IvrFinish;
		public TimeSpan IvrFinishTime;
		public int IvrAbandon;
		public TimeSpan IvrAbandonTime;
		public int Abandoned;
		public TimeSpan AbandonedTime;
		public int HandledByAgent;
		public TimeSpan HandledByAgentTime;
		public int Waiting;
		public TimeSpan WaitingTime;
		public int Direct;
		public TimeSpan DirectTime;
		public int Transfer;
		public TimeSpan TransferTime;
		public int Closed;
		public TimeSpan ClosedTime;
		public int OverflowedContact;
		public int OverflowedCount;
		public int ContactMsgSend;
		public int ContactMsgReceived;
		public int Sla_HandledInTime;
		public int Sla_RatioToHandle;
		public int Sla_RatioHandledInTime;
	}

	public class OutboundHistory : DispatcherValues
	{
		public int Dialed;
		public TimeSpan DialedTime;
		public int EndInSystemProcessing;
		public TimeSpan EndInSystemProcessingTime;
		public int EndInIvr;
		public TimeSpan EndInIvrTime;
		public int IvrAbandon;
		public TimeSpan IvrAbandonTime;
		public int IvrFinish;
		public TimeSpan IvrFinishTime;
		public int Abandoned;
		public TimeSpan AbandonedTime;
		public int ToAgent;
		public TimeSpan ToAgentTime;
		public int Waiting;
		public TimeSpan WaitingTime;
		public int Direct;
		public TimeSpan DirectTime;
		public int Transfer;
		public TimeSpan TransferTime;
		public int OverflowedContact;
		public int OverflowedCount;
	}

	/// <summary>A supervised inbound activity.</summary>
	public class Inbound : DispatcherValues
	{
		public string Id;
		public string Description;
		public string GroupKey;
		public string SupGroup;
		public string CampaignId;
		public string CampaignName;
		public MediaType MediaType;
		public string PluginId;
		public int Sla_PercentageHandledInTime;
		public int Sla_PercentageToHandle;
		public TimeSpan Sla_Time;
		public int Sla_Mode;
		public bool Sla_IncludeOverflow;
		/// <summary>
		/// Inbound's arrays carry only its identity and SLA settings; the live counts, totals and
		/// production come from these three objects.
		/// </summary>
		public ActivityRealTime RealTime = new ActivityRealTime();
		public InboundHistory History = new InboundHistory();
		public Production Production = new Production();
	}

	/// <summary>A supervised outbound activity.</summary>
	public class Outbound : DispatcherValues
	{
		public string Id;
		public string Description;
		public string CampaignId;
		public string CampaignName;
		public string GroupKey;
		public string SupGroup;
		public OutboundMode Mode;
		public bool Running;
		public MediaType MediaType;
		public string PluginId;
		public ActivityRealTime RealTime = new ActivityRealTime();
		public OutboundHistory History = new OutboundHistory();
		public Production Production = new Production();
	}

	public class TeamRealTime : DispatcherValues
	{
		public int WaitingInQueue;
		public int AgentsInWaiting;
		public int AgentsInPause;
		public int AgentsInWrapup;
		public int AgentsOnline;
		public int AgentsLogon;
		public int AgentInReady;
	}

	/// <summary>A supervised team: its queues and agents.</summary>
	public class TeamDescription : DispatcherValues
	{
		public string Id;
		public string Description;
		public string Group;
		public List<string> Queues = new List<string>();
		public List<string> Agents = new List<string>();
		public TeamRealTime RealTime = new TeamRealTime();
		public Production Production = new Production();
	}

	/// <summary>A supervised campaign: its activities.</summary>
	public class CampaignDescription : DispatcherValues
	{
		public string Id;
		public string Description;
		public string Group;
		public string SupGroup;
		public List<string> Inbound = new List<string>();
		public List<string> Outbound = new List<string>();
		public Production Production = new Production();
	}
}
