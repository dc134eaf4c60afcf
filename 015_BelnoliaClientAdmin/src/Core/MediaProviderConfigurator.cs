using System;
using System.Windows;
using System.Xml;

namespace Belnolia.Client.Admin
{
    [Flags]
    public enum MediaProviderConfiguratorCapabilities
    {
        None = 0,
        ConfigurationDialog = 1,
        PropertyPage = 2
    }

    /// <summary>
    /// A page of the console's media-provider settings.
    /// </summary>
    public interface IPropertyPage
    {
        string SettingsDescription { get; }
        bool FirstStep { get; }
        bool LastStep { get; }
        void LoadConfig(XmlNode nde);
        void SaveConfig(XmlNode nde);
        void Next();
        void Previous();
    }

    /// <summary>
    /// Configurator of a media provider plugin: the console hands it the provider's configuration
    /// node (ConfigNode) and the loaded configuration (Config, null when not configured yet).
    /// </summary>
    public abstract class BaseMediaProviderConfigurator
    {
        public XmlNode ConfigNode { get; set; }

        public object Config { get; set; }

        public abstract DependencyObject Dialog { get; }

        public abstract bool? ShowConfigurationDialog(DependencyObject owner, bool singleActivity = true);

        public abstract string ConfigDescription { get; }

        public abstract MediaProviderConfiguratorCapabilities Capabilities { get; }

        public abstract IPropertyPage PropertyPage { get; }
    }
}
