namespace Belnolia.Client.Admin
{
    /// <summary>
    /// The admin console's main window, as its plugin editors reach it through Application.Current.MainWindow.
    /// </summary>
    public interface IMainWindow
    {
        IAdminFrameSet AdminFrameSet { get; }
    }

    /// <summary>
    /// The console's frames, with the signed-in session they work in.
    /// </summary>
    public interface IAdminFrameSet
    {
        Belnolia.ISession Session { get; }
    }
}
