namespace ZalriRex.ApplicationServer
{
	/// <summary>What the server hands to an application's Load: its id, its settings and its domain.</summary>
	public partial interface IApplicationDefinition
	{
		string ApplicationID { get; }
		SettingsCollection Settings { get; }
		IDomain Domain { get; }
		bool DebugMode { get; }
	}
}
