/*
 * Serves the agents' extension functions over HTTP. Other applications find this instance in the
 * domain after Load and register functions on it; each request is first authenticated, then the
 * function named in its query runs for that agent, and its text result is sent back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace Belnolia.Applications.AgentExtensions
{
	/// <summary>
	/// The agents' extension application: shares itself with the other applications as "AgentEx_ClientApp",
	/// holds the functions that they register, and runs ?function=name&amp;... for the agent whose bearer token
	/// the request carries (401 without one).
	/// </summary>
	public class ClientApp : BaseApplication
	{
		/// <summary>
		/// Names are matched without regard to case, so "chat.endwork" finds Chat.EndWork.
		/// </summary>
		private readonly Dictionary<string, ExtensionFunction> m_Functions = new Dictionary<string, ExtensionFunction>(StringComparer.OrdinalIgnoreCase);

		public ClientApp(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings)
		{
		}

		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			if (!base.Load(appID, appDefinition))
				return false;
			// Published only after the base load succeeds, so a failed load leaves nothing in the
			// domain.
			this.Domain["AgentEx_ClientApp"] = this;
			return true;
		}

		public void RegisterExtensionFunction(ExtensionFunction function)
		{
			lock (m_Functions)
				m_Functions[function.Name] = function;
		}

		public override void ProcessRequest(IHttpRequest request)
		{
			var provider = this.DomainSettings?.AuthenticationProvider;
			var agent = provider?.Authenticate(request);
			if (agent == null)
			{
				// With no provider the answer is 401; otherwise the provider chooses the status
				// for the failed authentication.
				request.Reject(provider == null ? (int)HttpStatusCode.Unauthorized : provider.RequestAuthentication(request));
				return;
			}

			var arguments = HttpUtility.ParseQueryString(request.Url.Query);
			ExtensionFunction function;
			lock (m_Functions)
				m_Functions.TryGetValue(arguments["function"] ?? "", out function);
			if (function == null)
			{
				request.Reject((int)HttpStatusCode.NotFound);
				return;
			}

			// The lock covers only the lookup, so functions run outside it and may run for several
			// requests at once.
			string result = function.Execute(agent, arguments);
			if (result == null)
				request.Reject((int)HttpStatusCode.NotFound);
			else
				request.Response.SendText(result);
		}
	}
}
