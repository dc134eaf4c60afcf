using System.Collections.Specialized;

using ZalriRex.ApplicationServer;

namespace Belnolia.Applications.AgentExtensions
{
	/// <summary>A function that an agent's desktop calls through the ClientApp, by name.</summary>
	public abstract class ExtensionFunction
	{
		public abstract string Name { get; }

		/// <summary>Runs the function for the signed-on agent; the text answered, or null when it did not apply.</summary>
		public abstract string Execute(IUserCredentials agent, NameValueCollection arguments);
	}
}
