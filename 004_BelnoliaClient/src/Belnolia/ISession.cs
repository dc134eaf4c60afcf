namespace Belnolia
{
    /// <summary>
    /// A signed-in session: the token its requests carry, and the location of each server service by its
    /// key ("admin", "influxdb", ...).
    /// </summary>
    public interface ISession
    {
        string AuthenticationToken { get; }

        ISessionService this[string service] { get; }
    }

    public interface ISessionService
    {
        string Location { get; }
    }
}
