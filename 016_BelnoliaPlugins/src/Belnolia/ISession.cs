namespace Belnolia
{
  /// <summary>
  /// The admin console's signed-in session: the token its requests carry, and the location of each server
  /// service by its key ("admin", "influxdb", ...).
  /// </summary>
  internal interface ISession
  {
    string AuthenticationToken { get; }

    ISessionService this[ string service ] { get; }
  }

  internal interface ISessionService
  {
    string Location { get; }
  }
}
