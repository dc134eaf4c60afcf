using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ZalriRex.ApplicationServer.Configuration
{
	/// <summary>One transport the SIP server listens on: UDP or TCP, the address and port it is seen at and the one it binds.</summary>
	public partial class ChannelSettings
	{
		public string Id { get; set; }
		public bool Udp { get; set; }
		public string PublicAddress { get; set; }
		public int PublicPort { get; set; }
		public string PrivateAddress { get; set; }
		public int PrivatePort { get; set; }
	}

	/// <summary>The credential the SIP server answers a digest challenge of that realm with (Key is "user@realm").</summary>
	public partial class SipAuthenticationSettings
	{
		public string Key { get; set; }
		public string User { get; set; }
		public string Password { get; set; }
	}

	/// <summary>The settings of one SIP server instance (timers in milliseconds unless named in seconds).</summary>
	public partial class SipServerSettings
	{
		public SipServerSettings()
		{
			Key = "SipServer";
			T1 = 500;
			T2 = 4000;
			MaxMonoPartyDuration = 0;
			DevicesCleanUpInterval = 60;
			DevicesUnusedTime = 3600;
			DynamicCostResetInterval = 0;
			MinSubscribeExpiration = 60;
			DefaultSubscribeExpiration = 3600;
			MaxPendingRetries = 3;
			RegistrationFrequency = 3600;
			Channels = new ChannelSettings[0];
			AuthenticationSettings = new SipAuthenticationSettings[0];
			Domains = new List<string>();
		}

		public string Key { get; set; }
		public IDomain Domain { get; set; }
		public string ResourcesConfig { get; set; }
		/// <summary>The assembly-qualified type name of the ICtiControllerMaster.</summary>
		public string ControllerType { get; set; }
		public string DynamicAgentStationValidator { get; set; }

		public int T1 { get; set; }
		public int T2 { get; set; }
		/// <summary>Seconds of silence after which a dialog is checked; 0 checks none.</summary>
		public int ValidDialogCheck { get; set; }
		/// <summary>Seconds a conversation may keep only one party; 0 keeps it.</summary>
		public int MaxMonoPartyDuration { get; set; }
		public int DevicesCleanUpInterval { get; set; }
		public int DevicesUnusedTime { get; set; }
		public int DynamicCostResetInterval { get; set; }
		public int MinSubscribeExpiration { get; set; }
		public int DefaultSubscribeExpiration { get; set; }
		public int MaxPendingRetries { get; set; }
		/// <summary>Seconds between two registrations at RegistrationAddress.</summary>
		public int RegistrationFrequency { get; set; }

		public bool CacheCredentials { get; set; }
		public string HangupCauseCodeHeader { get; set; }
		public bool TraceMissingHangupCauseCodeHeader { get; set; }
		public string ClearFailedReinvite { get; set; }
		public string RegistrationAddress { get; set; }
		/// <summary>0: an agent's conversation is reused, 1: only when asked, 2: never.</summary>
		public int DisableAgentConversationReuse { get; set; }
		public bool ReferIsPrefered { get; set; }
		public bool UseSimpleRefer { get; set; }
		public string RecordingFolderName { get; set; }

		public ChannelSettings[] Channels { get; set; }
		public SipAuthenticationSettings[] AuthenticationSettings { get; set; }
		/// <summary>The host names the server answers for beside its channels' addresses.</summary>
		public List<string> Domains { get; private set; }

		public ChannelSettings GetChannel(string id)
		{
			return Channels.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
		}

		public bool IsValidDomain(string host)
		{
			if (string.IsNullOrEmpty(host))
				return false;
			return Domains.Any(d => string.Equals(d, host, StringComparison.OrdinalIgnoreCase))
				|| Channels.Any(c => string.Equals(c.PublicAddress, host, StringComparison.OrdinalIgnoreCase) || string.Equals(c.PrivateAddress, host, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>How far two IPv4 addresses are apart: the bits after their common prefix (0 is the same address).</summary>
		public static long IpDistance(string address, IPAddress reference)
		{
			IPAddress ip;
			if (reference == null || !IPAddress.TryParse(address, out ip) || ip.AddressFamily != reference.AddressFamily)
				return long.MaxValue;
			byte[] a = ip.GetAddressBytes();
			byte[] b = reference.GetAddressBytes();
			for (int i = 0; i < a.Length; i++)
			{
				int x = a[i] ^ b[i];
				if (x != 0)
				{
					int bit = 7;
					while ((x >> bit) == 0) bit--;
					return (long)(a.Length - i - 1) * 8 + bit + 1;
				}
			}
			return 0;
		}
	}
}
