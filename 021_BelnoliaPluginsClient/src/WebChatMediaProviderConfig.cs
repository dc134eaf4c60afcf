/*
 * Gives the admin client a configuration UI for a web chat media provider whose settings are one
 * Destination element under ConfigNode. ShowConfigurationDialog loads that node into a modal
 * dialog and writes it back only on success, PropertyPage offers a cached page over the same node,
 * and ConfigDescription reads the saved Destination text back.
 */
using Belnolia.Client.Admin;
using System.Windows;

namespace Belnolia.Plugins.Client
{
    public class WebChatMediaProviderConfig : BaseMediaProviderConfigurator
    {
        private static TranslationContext m_TranslationContext = new TranslationContext("WebChatMediaProviderConfig");
        private static string Translate(string text)
        {
            return m_TranslationContext.Translate(text);
        }

        public override DependencyObject Dialog
        {
            get
            {
                // A new dialog is created on every read, so callers never share one window
                // instance.
                return new WebChatMediatProviderConfigDlg();
            }
        }

        public override bool? ShowConfigurationDialog(DependencyObject owner, bool singleActivity = true)
        {
            var dlg = new WebChatMediatProviderConfigDlg();
            dlg.Owner = owner as Window;
            dlg.LoadConfig(ConfigNode);
            // ShowDialog yields false or null on cancel; both skip SaveConfig, leave ConfigNode
            // untouched and return false.
            if (dlg.ShowDialog() == true)
            {
                dlg.SaveConfig(ConfigNode);
                return true;
            }
            return false;
        }

        public override string ConfigDescription
        {
            get
            {
                if (Config == null) return Translate("Not configured");
                return this.ConfigNode.SelectSingleNode("Destination").InnerText;
            }
        }

        public override MediaProviderConfiguratorCapabilities Capabilities
        {
            get
            {
                return MediaProviderConfiguratorCapabilities.ConfigurationDialog | MediaProviderConfiguratorCapabilities.PropertyPage;
            }
        }

        IPropertyPage m_PropertyPage;
        public override IPropertyPage PropertyPage
        {
            get
            {
                // Built and loaded from ConfigNode only on first access; later reads return the
                // same page without reloading it.
                if (m_PropertyPage == null)
                {
                    var config = new WebChatMediaProviderPropertyPage();
                    config.LoadConfig(ConfigNode);
                    m_PropertyPage = config;
                }
                return m_PropertyPage;
            }
        }
    }
}
