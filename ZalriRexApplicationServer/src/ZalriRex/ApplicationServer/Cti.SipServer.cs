using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace ZalriRex.ApplicationServer
{
	/// <summary>The state of a party (one call leg) of a conversation.</summary>
	public enum PartyState
	{
		Null,
		Offered,
		Delivered,
		Alerting,
		Connecting,
		Connected,
		Active,
		Held
	}

	/// <summary>The role a party or a destination plays in a conversation.</summary>
	[Flags]
	public enum PartyRole
	{
		Null = 0,
		Agent = 1,
		Customer = 2,
		AbsorbHold = 4,
		Conference = 8,
		Internal = 16,
		/// <summary>A second agent: the one consulted by the agent of the conversation.</summary>
		Agent2 = 32
	}

	/// <summary>The kinds of resources a conversation is connected to.</summary>
	public enum ResourceRole
	{
		Announcer,
		Agent,
		Gateway
	}

	public enum ResultCode
	{
		Success,
		Error,
		ServerError,
		DestinationNotFound,
		OtherDestination,
		InvalidArgument,
		InvalidParameter
	}

	/// <summary>Data kept with a conversation beside its properties.</summary>
	public enum ConversationExtraData
	{
		dispatcher_guid,
		RecordingManager,
		RecordingChannel,
		RecordingId,
		target_addr,
		CanBeListenedTo
	}

	public enum RecordingAuthorizationMode
	{
		noforce,
		forcedstart,
		forcedstop
	}

	/// <summary>Where a call is sent: an address, the role it plays there and the resource that answers it.</summary>
	public partial class Destination
	{
		public Destination(string address, PartyRole role, string resourceId, bool hidden)
		{
			Address = address;
			RawValue = address;
			Role = role;
			ResourceId = resourceId;
			Hidden = hidden;
		}

		public Destination(string address, PartyRole role, string resourceId) : this(address, role, resourceId, false) { }

		public Destination(string address, string resourceId) : this(address, PartyRole.Null, resourceId, false) { }

		public PartyRole Role { get; set; }
		public string Address { get; set; }
		public string RawValue { get; set; }
		public string ResourceId { get; set; }
		public bool Hidden { get; set; }
		public bool ExternalLine { get; set; }
		public bool DialerRequest { get; set; }
		public bool DialerRequestFlagged { get; set; }
		public bool AutoAnswer { get; set; }

		public override string ToString()
		{
			return RawValue;
		}
	}

	/// <summary>The outcome of a request: a value, or a code and a description.</summary>
	public abstract partial class CtiResult
	{
		protected CtiResult(ResultCode code, string description, Exception exception)
		{
			Code = code;
			Description = description;
			Exception = exception;
		}

		public ResultCode Code { get; private set; }
		public string Description { get; private set; }
		public Exception Exception { get; private set; }
		public bool IsSuccess { get { return Code == ResultCode.Success; } }

		public override string ToString()
		{
			return Code + (Description == null ? "" : ": " + Description);
		}
	}

	public partial class PartyResult : CtiResult
	{
		public PartyResult(ICtiParty party) : base(party == null ? ResultCode.Error : ResultCode.Success, null, null) { Party = party; }
		public PartyResult(Exception exception) : base(ResultCode.ServerError, exception.Message, exception) { }
		public PartyResult(ResultCode code) : base(code, null, null) { }
		public PartyResult(ResultCode code, string description) : base(code, description, null) { }
		public ICtiParty Party { get; private set; }
	}

	public partial class PartyArrayResult : CtiResult
	{
		public PartyArrayResult(ICtiParty[] parties) : base(ResultCode.Success, null, null) { Parties = parties; }
		public PartyArrayResult(Exception exception) : base(ResultCode.ServerError, exception.Message, exception) { }
		public PartyArrayResult(ResultCode code, string description) : base(code, description, null) { }
		public ICtiParty[] Parties { get; private set; }
	}

	public partial class ConversationResult : CtiResult
	{
		public ConversationResult(ICtiConversation conversation) : base(conversation == null ? ResultCode.Error : ResultCode.Success, null, null) { Conversation = conversation; }
		public ConversationResult(Exception exception) : base(ResultCode.ServerError, exception.Message, exception) { }
		public ConversationResult(ResultCode code) : base(code, null, null) { }
		public ConversationResult(ResultCode code, string description) : base(code, description, null) { }
		public ICtiConversation Conversation { get; private set; }
	}

	public partial interface IConversationProperties
	{
		string this[string key] { get; set; }
		int Count { get; }
		void Add(string key, string value);
		void Clear();
		NameValueCollection ToNameValueCollection();
	}

	/// <summary>The named values a conversation carries (case-insensitive keys, in the order added).</summary>
	public partial class ConversationProperties : IConversationProperties
	{
		private NameValueCollection m_Values = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

		public string this[string key]
		{
			get { return m_Values[key]; }
			set { m_Values[key] = value; }
		}

		public string this[int index]
		{
			get { return m_Values[index]; }
		}

		public string[] Keys { get { return m_Values.AllKeys; } }

		public int Count { get { return m_Values.Count; } }

		public void Add(string key, string value)
		{
			m_Values[key] = value;
		}

		public void Clear()
		{
			m_Values.Clear();
		}

		public void Load(NameValueCollection values)
		{
			m_Values.Clear();
			Merge(values);
		}

		public void Merge(NameValueCollection values)
		{
			if (values == null)
				return;
			foreach (string key in values.AllKeys)
				if (key != null)
					m_Values[key] = values[key];
		}

		public void Merge(ConversationProperties other)
		{
			if (other != null)
				Merge(other.m_Values);
		}

		/// <summary>The values of this set that the other one lacks or holds with another value.</summary>
		public IConversationProperties Subtract(ConversationProperties other)
		{
			ConversationProperties result = new ConversationProperties();
			foreach (string key in m_Values.AllKeys)
				if (other == null || other[key] != m_Values[key])
					result.Add(key, m_Values[key]);
			return result;
		}

		public NameValueCollection ToNameValueCollection()
		{
			NameValueCollection copy = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			copy.Add(m_Values);
			return copy;
		}

		/// <summary>Reads "key=value" pairs separated by '&amp;', ';' or line ends; values are URL-decoded.</summary>
		public static NameValueCollection PreprocessPropertyString(string text)
		{
			NameValueCollection result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			if (string.IsNullOrEmpty(text))
				return result;
			foreach (string pair in text.Split(new char[] { '&', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				if (eq <= 0)
					continue;
				result[System.Web.HttpUtility.UrlDecode(pair.Substring(0, eq).Trim())] = System.Web.HttpUtility.UrlDecode(pair.Substring(eq + 1).Trim());
			}
			return result;
		}

		public override string ToString()
		{
			return string.Join("&", m_Values.AllKeys.Select(k => System.Web.HttpUtility.UrlEncode(k) + "=" + System.Web.HttpUtility.UrlEncode(m_Values[k])));
		}
	}

	/// <summary>How a conversation is recorded: Mode bit 0x2 records each party apart, 0x4 all in one file.</summary>
	public partial class RecordingSettings
	{
		public int Mode { get; set; }
		public string RecStartUnmixedCmd { get; set; }
		public string RecStopUnmixedCmd { get; set; }
		public string RecStartMixedCmd { get; set; }
		public string RecStopMixedCmd { get; set; }

		public override string ToString()
		{
			return "Mode=" + Mode;
		}
	}

	/// <summary>A DTMF digit relayed in a SIP INFO body (application/dtmf-relay: "Signal=5\r\nDuration=160").</summary>
	public partial class DtmfRelay
	{
		public DtmfRelay(byte[] body)
		{
			string text = body == null ? "" : Encoding.UTF8.GetString(body);
			foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = line.IndexOf('=');
				if (eq > 0 && line.Substring(0, eq).Trim().Equals("Signal", StringComparison.OrdinalIgnoreCase))
					Signal = line.Substring(eq + 1).Trim();
			}
		}

		public string Signal { get; private set; }
	}
}

namespace ZalriRex.ApplicationServer.Configuration
{
	/// <summary>What a device accepts when a call is transferred.</summary>
	[Flags]
	public enum DeviceCapabilities
	{
		None = 0,
		ReferMethod = 1,
		AutonomousReferTransfer = 2,
		ReinviteMethod = 4
	}
}
