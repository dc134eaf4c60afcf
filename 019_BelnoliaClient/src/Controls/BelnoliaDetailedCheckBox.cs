using System.Windows.Controls;

namespace Belnolia.Client.Controls
{
    /// <summary>
    /// The check box of the settings editors, whose content holds the option and the text that explains it.
    /// </summary>
    public class BelnoliaDetailedCheckBox : CheckBox
    {
    }
}
