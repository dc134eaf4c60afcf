namespace ZalriRex.ApplicationServer
{
	/// <summary>The running server, as add-ons and applications see it.</summary>
	public partial interface IApplicationServer
	{
		void RegisterTypeFactory(string name, IApplicationServerTypeFactory factory);
		/// <summary>The factory registered under the name, or null.</summary>
		IApplicationServerTypeFactory GetTypeFactory(string name);
	}

	/// <summary>Makes objects that an add-on offers to the applications by name.</summary>
	public partial interface IApplicationServerTypeFactory
	{
		object CreateInstance(object[] arguments);
	}

	/// <summary>An object made by a type factory, driven by named actions.</summary>
	public partial interface IApplicationServerCustomObject
	{
		object Invoke(string action, object[] arguments);
	}

	/// <summary>Code loaded by the server beside the applications: OnLoad, then OnStart, and OnStop at the end.</summary>
	public partial interface IApplicationServerAddOn
	{
		void OnLoad(IApplicationServer server, string[] args, string directory);
		void OnStart(IApplicationServer server);
		void OnStop(IApplicationServer server);
	}
}
