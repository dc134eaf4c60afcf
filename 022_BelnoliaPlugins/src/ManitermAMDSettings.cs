/*
 * Enum of two AMDSettings choices, None and Always, used by both settings classes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Belnolia.Plugins
{
	public enum ManitermAMDSettings
    {
        None,
        Always,

    }
}
