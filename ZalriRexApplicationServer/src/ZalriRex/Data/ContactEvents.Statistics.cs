using System;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;

// The event and state vocabulary that the statistics state machine (008) is fed with: each event carries
// where and when it happened and the fields the state machine reads. Beside ContactEvents.cs for the same reason.
namespace ZalriRex.Data
{
	public enum AgentStates
	{
		NoDefine, LogOff, Pause, Idle, Reserved, Wrapup, Talking, Preview, Alerting, Busy, BlendedVoice, Inbound,
		Supervisor, VirtualAgent, AgentIPP, AgentEBSPOut, NotReady, FatalError, NotAvailable,
		Interactive, Ringing, Dialing, Answering, Supervising, CallbackAccess, Backup, EmailAccess, VoicePreview,
		Available, WaitingState,
	}

	public enum AgentContactAction
	{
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

	public enum ContactDirection { NoDefine, None, Unknown, Inbound, Outbound }

	public enum QueueType { Standard, Personnel, Agent, InternalCallback, ACD, Inbound }

	public enum OutboundMode { None, Preview, Progressive, Predictive }

	public enum MessageEventType { Message, Read }

	public enum ContactQualificationAction { None }

	public enum ContactQualificationSystemMapping { None }

	public static class ConvertList
	{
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

	public partial class AgentEvents
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class QueueEvents
	{
		public string QueueId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class OutboundContactState
	{
		public string ContactId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentClientRoles : AgentEvents
	{
		public int Roles { get; set; }
	}

	public partial class AgentLogin
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentTeamChange
	{
		public string AgentId { get; set; }
		public string[] Teams { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentSetPauseCodeId
	{
		public string AgentId { get; set; }
		public string PauseCodeId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentSetWaitingCodeId
	{
		public string AgentId { get; set; }
		public string WaitingCodeId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentLogout
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentSoftphoneNetworkInfo
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentReady
	{
		public string AgentId { get; set; }
		public MediaType Media { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentNotReady
	{
		public string AgentId { get; set; }
		public MediaType Media { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentProcessing
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentDialing
	{
		public string AgentId { get; set; }
		public string ContactId { get; set; }
		public string TeamId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AgentUnreachable
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class SetCustomerId
	{
		public string ContactId { get; set; }
		public string CustomerId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ContactTopic
	{
		public string ContactId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class EndIVR
	{
		public string ContactId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class IVRInfo
	{
		public string ContactId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ActivityIsClosed
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class Overflow
	{
		public string ContactId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class StartIVR
	{
		public string ContactId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ContactPreview
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class VoiceDisconnected
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ContactTerminated
	{
		public string ContactId { get; set; }
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ChatMessage
	{
		public string ContactId { get; set; }
		public string Originator { get; set; }
		public string Destination { get; set; }
		public MessageEventType MessageType { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ContactDisconnected
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ContactHeld
	{
		public string ContactId { get; set; }
		public bool ContactHeldReason { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class Dequeue
	{
		public ContactDirection Direction { get; set; }
		public string ActivityId { get; set; }
		public int Adjustment { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class Enqueue
	{
		public int RepresentativeCountAdjustment { get; set; }
		public QueueType QueueType { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class QueuePositionChanged
	{
		public string ContactId { get; set; }
		public string QueueId { get; set; }
		public int RepresentativeCountAdjustment { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class PhoneContactOffered
	{
		public string ContactId { get; set; }
		public string ActivityId { get; set; }
		public string CampaignId { get; set; }
		public MediaType ContactType { get; set; }
		public string Destination { get; set; }
		public string Originator { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ChatContactOffered
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class EMailContactOffered
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
	}

	public partial class PhoneContactDialing
	{
		public string ContactId { get; set; }
		public string ActivityId { get; set; }
		public string CampaignId { get; set; }
		public MediaType ContactType { get; set; }
		public string Destination { get; set; }
		public string Originator { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class EventserverStateChange
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class Reconnect
	{
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class MonitorStart
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class MonitorEnd
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class VoiceListeningStart
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class VoiceListeningStop
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ViewScreenStart
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class ViewScreenStop
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class RecordingStart
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class RecordingStop
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class AddRecordingRequest
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}

	public partial class RemoveRecordingRequest
	{
		public string AgentId { get; set; }
		public long EventId { get; set; }
		public string ServerId { get; set; }
		public string SiteId { get; set; }
		public DateTime UTCDateTime { get; set; } = DateTime.UtcNow;
		public TimeSpan TimezoneOffset { get; set; }
	}
}
