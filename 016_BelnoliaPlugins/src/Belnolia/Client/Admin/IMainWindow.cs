namespace Belnolia.Client.Admin
{
  /// <summary>
  /// The admin console's main window, as its plugin editors reach it through Application.Current.MainWindow.
  /// </summary>
  internal interface IMainWindow
  {
    IAdminFrameSet AdminFrameSet { get; }
  }

  internal interface IAdminFrameSet
  {
    Belnolia.ISession Session { get; }
  }
}
