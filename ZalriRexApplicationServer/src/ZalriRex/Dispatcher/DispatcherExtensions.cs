using System.Collections.Generic;

namespace ZalriRex.Dispatcher
{
	/// <summary>Agent and service notices sent through a dispatcher client.</summary>
	public static partial class DispatcherExtensions
	{
		/// <summary>Trigger fired on the agent's item by SetAgentWarning; its argument is the warning.</summary>
		public const string AgentWarningTrigger = "@@AgentWarning";
		/// <summary>Trigger fired on the service's item by SetServiceWarning; its argument is { agent id, warning id, arguments }.</summary>
		public const string ServiceWarningTrigger = "@@ServiceWarning";

		public delegate void AgentAvailableHandlerDelegate(string agentId, IEnumerable<AgentMediaAvailability> media);

		/// <summary>Tells the agent-availability handlers (the ACD) that the agent's availability for a media changed.</summary>
		public static bool SetAgentAvailable(this DispatcherClient client, string agentId, AgentMediaAvailability media)
		{
			return client.SetAgentAvailable(agentId, new[] { media });
		}

		/// <summary>Shows a warning to the agent; false when nobody listens for it.</summary>
		public static bool SetAgentWarning(this DispatcherClient client, string agentId, string warning)
		{
			return client.TriggerItem(DispatcherItemTypes.Agent, agentId, AgentWarningTrigger, warning);
		}

		/// <summary>Raises a service's warning about an agent; false when nobody listens for it.</summary>
		public static bool SetServiceWarning(this DispatcherClient client, string serviceId, string agentId, string warningId, object[] arguments)
		{
			return client.TriggerItem(DispatcherItemTypes.Service, serviceId, ServiceWarningTrigger, new object[] { agentId, warningId, arguments });
		}
	}
}
