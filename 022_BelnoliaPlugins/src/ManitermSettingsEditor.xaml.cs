using System.Windows.Controls;

namespace Belnolia.Plugins
{
    /// <summary>
    /// The admin console's editor of the Maniterm settings; it works through its bindings alone.
    /// </summary>
    public partial class ManitermSettingsEditor : UserControl
    {
        public ManitermSettingsEditor()
        {
            InitializeComponent();
        }
    }
}
