namespace ZalriRex.ApplicationServer
{
  using System.ComponentModel;

  /// <summary>
  /// What every hosted HTTP application's settings hold: the application id, its password, and the type of
  /// the plugin they configure. Each setter tells the editor bound to them.
  /// </summary>
  public class HttpApplicationCommonSettings : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    private string m_Id;
    private string m_Password;

    public string Id
    {
      get { return m_Id; }
      set { m_Id = value; FirePropertyChanged( "Id" ); }
    }

    public string Password
    {
      get { return m_Password; }
      set { m_Password = value; FirePropertyChanged( "Password" ); }
    }

    public void FirePropertyChanged( string property )
    {
      if ( PropertyChanged != null )
        PropertyChanged( this, new PropertyChangedEventArgs( property ) );
    }

    /// <summary>
    /// The assembly-qualified type name of the application these settings configure; null when they name none.
    /// </summary>
    public virtual string GetPluginType()
    {
      return null;
    }
  }
}
