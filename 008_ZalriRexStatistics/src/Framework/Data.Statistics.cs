using System;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;

// The event and state vocabulary that the statistics state machine is fed with (ZalriRex.Data): each event
// class carries the fields the state machine reads. Kept in the statistics assembly: they name MediaType of the
// framework, which itself references ZalriRex.Data's project.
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

	public class StateMachineReset { public string Target; }

	public class StateMachineSendDispatcher
	{
		public DispatcherRefreshType Type;
		public DispatcherItemTypes Item;
	}

	/// <summary>What every event of the state machine carries: where and when it happened.</summary>
	public abstract class StatisticsEvent
	{
		public long EventId;
		public string ServerId;
		public string SiteId;
		public DateTime UTCDateTime = DateTime.UtcNow;
		public TimeSpan TimezoneOffset;
	}

	public class AgentEvents : StatisticsEvent { public string AgentId; }
	public class QueueEvents : StatisticsEvent { public string QueueId; }
	public class OutboundContactState : StatisticsEvent { public string ContactId; }
	public class AgentClientRoles : AgentEvents { public int Roles; }
	public class AgentLogin : AgentEvents { }
	public class AgentTeamChange : AgentEvents { public string[] Teams; }
	public class AgentSetPauseCodeId : AgentEvents { public string PauseCodeId; }
	public class AgentSetWaitingCodeId : AgentEvents { public string WaitingCodeId; }
	public class AgentLogout : AgentEvents { }
	public class AgentSoftphoneNetworkInfo : AgentEvents { }
	public class AgentReady : AgentEvents { public MediaType Media; }
	public class AgentNotReady : AgentEvents { public MediaType Media; }
	public class AgentProcessing : AgentEvents { public string ContactId; }
	public class AgentDialing : AgentEvents { public string ContactId; public string TeamId; }

	public class ContactEvents : StatisticsEvent { public string ContactId; }
	public class AgentUnreachable : ContactEvents { public string AgentId; }
	public class SetCustomerId : ContactEvents { public string CustomerId; }
	public class ContactTopic : ContactEvents { }
	public class EndIVR : ContactEvents { }
	public class IVRInfo : ContactEvents { }
	public class ActivityIsClosed : ContactEvents { }
	public class Overflow : ContactEvents { }
	public class StartIVR : ContactEvents { }
	public class ContactPreview : ContactEvents { public string AgentId; }
	public class VoiceDisconnected : ContactEvents { public string AgentId; }
	public class ContactTerminated : ContactEvents { public string AgentId; }
	public class ChatMessage : ContactEvents { public string Originator; public string Destination; public MessageEventType MessageType; }
	public class ContactDisconnected : ContactEvents { }
	public class ContactHeld : ContactEvents { public bool ContactHeldReason; }
	public class Dequeue : ContactEvents { public string QueueId; public ContactDirection Direction; public string ActivityId; public int Adjustment; }
	public class Enqueue : ContactEvents { public string QueueId; public int RepresentativeCountAdjustment; public QueueType QueueType; }
	public class QueuePositionChanged : ContactEvents { public string QueueId; public int RepresentativeCountAdjustment; }

	/// <summary>A contact offered to (or dialed for) an activity.</summary>
	public class ContactOffered : ContactEvents
	{
		public string ActivityId;
		public string CampaignId;
		public MediaType ContactType;
		public string Destination;
		public string Originator;
	}
	public class PhoneContactOffered : ContactOffered { }
	public class ChatContactOffered : ContactOffered { }
	public class EMailContactOffered : ContactOffered { }
	public class PhoneContactDialing : ContactOffered { }
	public class EventserverStateChange : StatisticsEvent { }

	public class Reconnect : StatisticsEvent { }
	public class MonitorStart : AgentEvents { }
	public class MonitorEnd : AgentEvents { }
	public class VoiceListeningStart : AgentEvents { }
	public class VoiceListeningStop : AgentEvents { }
	public class ViewScreenStart : AgentEvents { }
	public class ViewScreenStop : AgentEvents { }
	public class RecordingStart : AgentEvents { }
	public class RecordingStop : AgentEvents { }
	public class AddRecordingRequest : AgentEvents { }
	public class RemoveRecordingRequest : AgentEvents { }
}
