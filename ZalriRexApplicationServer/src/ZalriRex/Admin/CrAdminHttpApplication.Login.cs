using System;
using System.Globalization;
using System.Xml;

using ZalriRex.ApplicationServer;

namespace ZalriRex.Admin
{
	/// <summary>The admin application (service "admin"): the agent's login document and its password key.</summary>
	public partial class CrAdminHttpApplication : BaseApplication
	{
		/// <summary>&lt;AgentLogin&gt;&lt;agent id account firstName lastName displayText validity/&gt;&lt;/AgentLogin&gt; for the agent, or null without one.</summary>
		public XmlDocument BuildUserLoginDocument(string host, AdminAccess adminAccess, Agent agent)
		{
			if (adminAccess == null || agent == null)
				return null;

			var doc = new XmlDocument();
			var agentNode = (XmlElement)doc.AppendChild(doc.CreateElement("AgentLogin")).AppendChild(doc.CreateElement("agent"));
			agentNode.SetAttribute("id", agent.Id);
			agentNode.SetAttribute("account", agent.Account ?? "");
			agentNode.SetAttribute("firstName", agent.FirstName ?? "");
			agentNode.SetAttribute("lastName", agent.LastName ?? "");
			agentNode.SetAttribute("displayText", agent.DisplayText ?? "");
			return doc;
		}

		/// <summary>Stores the agent's new password key, valid until the date.</summary>
		public void SaveUserPasskey(string host, AdminAccess adminAccess, Agent agent, string passKey, DateTime validity)
		{
			adminAccess.SaveAgentPassKey(agent, passKey, validity);
		}
	}
}
