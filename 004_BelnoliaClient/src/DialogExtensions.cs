using System.Windows;

namespace Belnolia.Client
{
    public static class DialogExtensions
    {
        /// <summary>
        /// Shows the dialog modally, centred on its owner, and above every window when topmost is set. The
        /// result is the dialog's own: true only for an explicit yes/OK.
        /// </summary>
        public static bool? ShowPriorityDialog(this Window dialog, bool topmost)
        {
            dialog.Topmost = topmost;
            if (dialog.Owner != null)
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return dialog.ShowDialog();
        }
    }
}
