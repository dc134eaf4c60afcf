namespace Belnolia.Plugins
{
  using ZalriRex.ApplicationServer;

  /// <summary>
  /// The connection of the InfluxDB plugin: the database's address, its organization and the token it
  /// writes with. Edited through InfluxDBSettingsEditor.
  /// </summary>
  public class InfluxDBSettings : HttpApplicationCommonSettings
  {
    private string m_ServiceUri;
    private string m_Organization;
    private string m_Token;

    public string ServiceUri
    {
      get { return m_ServiceUri; }
      set { m_ServiceUri = value; FirePropertyChanged( "ServiceUri" ); }
    }

    public string Organization
    {
      get { return m_Organization; }
      set { m_Organization = value; FirePropertyChanged( "Organization" ); }
    }

    public string Token
    {
      get { return m_Token; }
      set { m_Token = value; FirePropertyChanged( "Token" ); }
    }
  }
}
