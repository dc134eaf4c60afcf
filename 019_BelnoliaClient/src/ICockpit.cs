/*
 * A cockpit contract: lower-pane visibility, a show-or-update content call, and a client link.
 */
namespace Belnolia.Client
{
    public interface ICockpit
    {
        bool HideLowerPane { get; }

        void ShowOrUpdateContent();

        HttpLink ClientLink { get; set; }
    }
}
