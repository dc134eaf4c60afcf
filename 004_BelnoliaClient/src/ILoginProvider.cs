namespace Belnolia.Client
{
    /// <summary>
    /// The sign-on provider the desktop logged in with (AppDomain data "LoginProvider").
    /// </summary>
    public interface ILoginProvider
    {
        string AuthenticatedUserId { get; }
    }
}
