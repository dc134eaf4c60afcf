/// <summary>What the ACD knows of an agent: available for items, unavailable, being removed, or only known through a command.</summary>
enum AgentState
{
	Unavailable = 0,
	Available,
	Removed,
	Command,
}
