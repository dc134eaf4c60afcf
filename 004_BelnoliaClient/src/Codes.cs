namespace Belnolia.Client
{
    /// <summary>Code of an event sent by the service.</summary>
    public enum EventCodes
    {
    }

    /// <summary>Code of an agent state.</summary>
    public enum AgentsStateCode
    {
    }

    /// <summary>Kind of a chat line (the low byte of ChatLine.LineType).</summary>
    public enum ChatEventType
    {
    }
}
