namespace ZalriRex.Admin
{
	/// <summary>
	/// The call-centre configuration (agents, queues, activities, teams, ...) shared by the
	/// applications through the domain ("AdminAccess"). Its lookups and its store are added in
	/// other files of this partial class.
	/// </summary>
	public partial class AdminAccess
	{
	}
}
