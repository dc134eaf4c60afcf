/*
 * Holds a campaign name, a caller-id prefix choice and an AMD mode, and raises PropertyChanged on
 * every set so bound WPF views refresh. Clearing the campaign also clears the prefix. The Editor
 * attribute names ManitermSettingsEditor as the UserControl that edits it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Belnolia.Plugins
{
    [System.ComponentModel.Editor(typeof(ManitermSettingsEditor), typeof(UserControl))]
    public class ManitermCarrierSettings : System.ComponentModel.INotifyPropertyChanged
    {
        private string m_ManitermCampaign;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name, or does nothing if no handler is subscribed.
        /// </summary>
        public void FirePropertyChanged(string property)
        {
            if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
        }
        private string m_ManitermCallerIdSelectionByPrefix;
        /// <summary>
        /// Defaults to None until a value is set.
        /// </summary>
        private ManitermAMDSettings m_AMDSettings = ManitermAMDSettings.None;

        public string ManitermCampaign
        {
            get
            {
                return m_ManitermCampaign;
            }
            set
            {
                m_ManitermCampaign = value;
                // A null or empty campaign resets the prefix through its setter, so listeners get
                // the ManitermCallerIdSelectionByPrefix notice before the ManitermCampaign one; a
                // non-empty campaign leaves the prefix alone.
                if (string.IsNullOrEmpty(value))
                    this.ManitermCallerIdSelectionByPrefix = null;
                this.FirePropertyChanged("ManitermCampaign");
            }
        }

        public string ManitermCallerIdSelectionByPrefix
        {
            get
            {
                return m_ManitermCallerIdSelectionByPrefix;
            }
            set
            {
                // Stored as given, with no check against the campaign; the notice fires even if
                // the value is unchanged.
                m_ManitermCallerIdSelectionByPrefix = value;

                this.FirePropertyChanged("ManitermCallerIdSelectionByPrefix");
            }
        }

        public ManitermAMDSettings AMDSettings
        {
            get
            {
                return m_AMDSettings;
            }
            set
            {
                // Notifies on every set, including a set to the current value.
                m_AMDSettings = value;
                this.FirePropertyChanged("AMDSettings");
            }
        }
    }
}
