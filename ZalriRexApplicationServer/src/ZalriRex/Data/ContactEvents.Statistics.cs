/*
 * Declares the enums, a common StatisticsEvent base and one small class per event kind, each
 * holding only settable properties. A helper turns a dialing-mode string into OutboundMode. Events
 * that name an agent, contact or queue carry that id as a string; a few also carry a MediaType or
 * an enum from here.
 */
using System;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;

// The event and state vocabulary that the statistics state machine (008) is fed with: each event carries
// where and when it happened and the fields the state machine reads. Beside ContactEvents.cs for the same reason.
namespace ZalriRex.Data
{
	/// <summary>
	/// No explicit values, so members number from 0 in declaration order and an unset field holds
	/// NoDefine; inserting a member shifts every later value.
	/// </summary>
	public enum AgentStates
	{
		NoDefine, LogOff, Pause, Idle, Reserved, Wrapup, Talking, Preview, Alerting, Busy, BlendedVoice, Inbound,
		Supervisor, VirtualAgent, AgentIPP, AgentEBSPOut, NotReady, FatalError, NotAvailable,
		Interactive, Ringing, Dialing, Answering, Supervising, CallbackAccess, Backup, EmailAccess, VoicePreview,
		Available, WaitingState,
	}

	public enum AgentContactAction
	{
		/// <summary>
		/// Wrapup and WrapUp are separate members with different values, so a comparison matches
		/// only the one it names.
		/// </summary>
		AgentUndefined, Removed, ComponentActive, Answered, LoggedOut, Misced, Error, Wrapup, WrapUp, Connected, Ready,
		NotReady, Offering, Overflowing, Preview, NoAnswer, Declined, Ringing, Dialing, Offered, Accepted, Talking,
		ReadyNoAnswer, ReadyVoiceMail, OnLine, OnHold, Released, Disconnect,
	}

	public enum ContactState
	{
		None, SystemPreProcessing, IvrFlow, SystemPending, AgentConnected, AgentWrapUp, AgentTransfer,
		SystemPendingTransfer, AgentClosing, AgentHoldOn, ClientTerminated, AgentOverflowing, AgentPreview, Queued,
		Inactive, EndInQueue, AfterSystemProcessing, EndInIVR, IVRFinish, IVRAbandon, HandledByAgent, SplittedToAgent,
		Transfer, TransferExternal, Closed, OverflowedContact, ConsultationCall, InvalidState,
	}

	/// <summary>
	/// The default is NoDefine, which is distinct from both None and Unknown.
	/// </summary>
	public enum ContactDirection { NoDefine, None, Unknown, Inbound, Outbound }

	public enum QueueType { Standard, Personnel, Agent, InternalCallback, ACD, Inbound }

	public enum OutboundMode { None, Preview, Progressive, Predictive }

	public enum MessageEventType { Message, Read }

	/// <summary>
	/// Holds only None, the value every field of this type has.
	/// </summary>
	public enum ContactQualificationAction { None }

	public enum ContactQualificationSystemMapping { None }

	public static class ConvertList
	{
		/// <summary>
		/// Matches member names ignoring case; null, empty or unknown text gives None. A numeric
		/// string parses to that number, so "2" gives Progressive and "9" an undefined value.
		/// </summary>
		public static OutboundMode DialingModeToOutboundMode(string mode)
		{
			OutboundMode result;
			return Enum.TryParse(mode, true, out result) ? result : OutboundMode.None;
		}
	}

	public class StateMachineReset
	{
		public string Target { get; set; }
	}

	public class StateMachineSendDispatcher
	{
		public DispatcherRefreshType Type { get; set; }
		public DispatcherItemTypes Item { get; set; }
	}

	/// <summary>Where and when an event of the state machine happened.</summary>
	public abstract class StatisticsEvent
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		/// <summary>
		/// Stamped when the object is constructed, so an event built from a later report carries
		/// its construction time unless the setter overwrites it.
		/// </summary>
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentEvents : StatisticsEvent
	{
		/// <summary>
		/// Of the classes here only AgentClientRoles derives from AgentEvents; the other agent
		/// events derive from StatisticsEvent directly and declare their own AgentId, so none of
		/// them can be handled as AgentEvents.
		/// </summary>
		public string AgentId { get; set; }
	}

	public partial class QueueEvents : StatisticsEvent
	{
		public string QueueId { get; set; }
	}

	public partial class OutboundContactState : StatisticsEvent
	{
		public string ContactId { get; set; }
	}

	public partial class AgentClientRoles : AgentEvents
	{
		/// <summary>
		/// AgentClientRoles inherits AgentId from AgentEvents and adds Roles as a plain int.
		/// </summary>
		public int Roles { get; set; }
	}

	public partial class AgentLogin : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class AgentTeamChange : StatisticsEvent
	{
		public string AgentId { get; set; }
		/// <summary>
		/// Nothing here initializes Teams, so it stays null until set.
		/// </summary>
		public string[] Teams { get; set; }
	}

	public partial class AgentSetPauseCodeId : StatisticsEvent
	{
		public string AgentId { get; set; }
		public string PauseCodeId { get; set; }
	}

	public partial class AgentSetWaitingCodeId : StatisticsEvent
	{
		public string AgentId { get; set; }
		public string WaitingCodeId { get; set; }
	}

	public partial class AgentLogout : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class AgentSoftphoneNetworkInfo : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class AgentReady : StatisticsEvent
	{
		public string AgentId { get; set; }
		public MediaType Media { get; set; }
	}

	public partial class AgentNotReady : StatisticsEvent
	{
		public string AgentId { get; set; }
		public MediaType Media { get; set; }
	}

	public partial class AgentProcessing : StatisticsEvent
	{
	}

	public partial class AgentDialing : StatisticsEvent
	{
		public string AgentId { get; set; }
		public string ContactId { get; set; }
		public string TeamId { get; set; }
	}

	public partial class AgentUnreachable : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
	}

	public partial class SetCustomerId : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string CustomerId { get; set; }
	}

	public partial class ContactTopic : StatisticsEvent
	{
		public string ContactId { get; set; }
	}

	public partial class EndIVR : StatisticsEvent
	{
		public string ContactId { get; set; }
	}

	public partial class IVRInfo : StatisticsEvent
	{
		public string ContactId { get; set; }
	}

	public partial class ActivityIsClosed : StatisticsEvent
	{
	}

	public partial class Overflow : StatisticsEvent
	{
		public string ContactId { get; set; }
	}

	public partial class StartIVR : StatisticsEvent
	{
		public string ContactId { get; set; }
	}

	public partial class ContactPreview : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
	}

	public partial class VoiceDisconnected : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
	}

	public partial class ContactTerminated : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
	}

	public partial class ChatMessage : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string Originator { get; set; }
		public string Destination { get; set; }
		/// <summary>
		/// Unset, MessageType is Message, the first member.
		/// </summary>
		public MessageEventType MessageType { get; set; }
	}

	public partial class ContactDisconnected : StatisticsEvent
	{
	}

	public partial class ContactHeld : StatisticsEvent
	{
		public string ContactId { get; set; }
		public bool ContactHeldReason { get; set; }
	}

	public partial class Dequeue : StatisticsEvent
	{
		public ContactDirection Direction { get; set; }
		public string ActivityId { get; set; }
		public int Adjustment { get; set; }
	}

	public partial class Enqueue : StatisticsEvent
	{
		public int RepresentativeCountAdjustment { get; set; }
		/// <summary>
		/// Unset, QueueType is Standard, the first member.
		/// </summary>
		public QueueType QueueType { get; set; }
	}

	public partial class QueuePositionChanged : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string QueueId { get; set; }
		public int RepresentativeCountAdjustment { get; set; }
	}

	public partial class PhoneContactOffered : StatisticsEvent
	{
		public string ContactId { get; set; }
		public string ActivityId { get; set; }
		public string CampaignId { get; set; }
		/// <summary>
		/// ContactType is a MediaType, the same type AgentReady and AgentNotReady use for Media.
		/// </summary>
		public MediaType ContactType { get; set; }
		public string Destination { get; set; }
		public string Originator { get; set; }
	}

	public partial class ChatContactOffered : StatisticsEvent
	{
	}

	public partial class EMailContactOffered
	{
		/// <summary>
		/// EMailContactOffered does not derive from StatisticsEvent: it repeats EventId, ServerId
		/// and SiteId but has no UTCDateTime or TimezoneOffset, and code that takes a
		/// StatisticsEvent cannot receive it.
		/// </summary>
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
	}

	public partial class PhoneContactDialing : StatisticsEvent
	{
		/// <summary>
		/// PhoneContactDialing carries exactly the same fields as PhoneContactOffered, so only the
		/// type tells the two apart.
		/// </summary>
		public string ContactId { get; set; }
		public string ActivityId { get; set; }
		public string CampaignId { get; set; }
		public MediaType ContactType { get; set; }
		public string Destination { get; set; }
		public string Originator { get; set; }
	}

	public partial class EventserverStateChange : StatisticsEvent
	{
	}

	public partial class Reconnect : StatisticsEvent
	{
	}

	public partial class MonitorStart : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class MonitorEnd : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class VoiceListeningStart : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class VoiceListeningStop : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class ViewScreenStart : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class ViewScreenStop : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class RecordingStart : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class RecordingStop : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class AddRecordingRequest : StatisticsEvent
	{
		public string AgentId { get; set; }
	}

	public partial class RemoveRecordingRequest : StatisticsEvent
	{
		public string AgentId { get; set; }
	}
}
