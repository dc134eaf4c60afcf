// The statistics' hidden strings and resources. Per DESIGN.md each gives an opaque key made from its class
// and index or name only; the texts are not shipped and nothing decodes them.
namespace A
{
	internal static class CO
	{
		internal static string A(int index)
		{
			return "CO." + index;
		}
	}

	/// <summary>The state machine's state file, by its path.</summary>
	internal class RN
	{
		internal RN(string path)
		{
			Path = path;
		}

		internal string Path { get; private set; }
	}
}

namespace ZalriRex.Statistics
{
	internal static class Strings
	{
		internal static string AgentUpdate { get { return "Strings.AgentUpdate"; } }
		internal static string PersonnelQueueCreated { get { return "Strings.PersonnelQueueCreated"; } }
		internal static string PersonnelQueueDescription { get { return "Strings.PersonnelQueueDescription"; } }
		internal static string CampaignUpdate { get { return "Strings.CampaignUpdate"; } }
		internal static string CampaignDelete { get { return "Strings.CampaignDelete"; } }
		internal static string CampaignInsert { get { return "Strings.CampaignInsert"; } }
		internal static string TeamUpdate { get { return "Strings.TeamUpdate"; } }
		internal static string TeamDelete { get { return "Strings.TeamDelete"; } }
		internal static string TeamInsert { get { return "Strings.TeamInsert"; } }
		internal static string InvalidIdentifier { get { return "Strings.InvalidIdentifier"; } }
	}

	/// <summary>Message numbers of the state machine's message list.</summary>
	internal static class Management
	{
		internal const int SupervisionQueueDoesNotExist = 20400;
	}
}

namespace ZalriRex.Statistics.Resources
{
	internal static class StringResources
	{
		internal static string StateMachine_Supervision_Diapcher_Identifier_Format { get { return "StringResources.StateMachine_Supervision_Diapcher_Identifier_Format"; } }
		internal static string StateMachine_Supervision_Added_Error_Format { get { return "StringResources.StateMachine_Supervision_Added_Error_Format"; } }
		internal static string StateMachine_Supervision_Removed_Error_Format { get { return "StringResources.StateMachine_Supervision_Removed_Error_Format"; } }
		internal static string StateMachine_Supervision_DispatchPublisher_Error_Format { get { return "StringResources.StateMachine_Supervision_DispatchPublisher_Error_Format"; } }
	}
}

// Namespaces the pieces import and use nothing of.
namespace ZalriRex.Compression { }
namespace ZalriRex.Configuration { }
namespace ZalriRex.Configuration.Resources { }
namespace ZalriRex.Database { }
namespace ZalriRex.Dispatcher.Operations { }
namespace ZalriRex.EventQueue { }
namespace ZalriRex.Helpers { }
namespace ZalriRex.Locking { }
namespace ZalriRex.ManagedInstances { }
namespace ZalriRex.Managers { }
namespace ZalriRex.Packets { }
namespace ZalriRex.Packets.Supervision { }
namespace ZalriRex.Preconditions { }
namespace ZalriRex.Security { }
namespace ZalriRex.State { }
namespace ZalriRex.Threading { }
namespace NCS.Provider { }
namespace NCS.Server { }
namespace Common.Errors { }
namespace Common.Tools.Resources { }
namespace ZalriRex.EventsLink { }

namespace ZalriRex.EventsLink.DispatcherModel
{
	/// <summary>Data keys shared by the events link and its readers.</summary>
	public static class EventsLinkSharedKeyNames
	{
		public const string AGENT_STATE = "AGENT_STATE";
	}
}
