/*
 * A single-page property page edits the Destination setting in a text box, mirroring it to and
 * from an XML config node. LoadConfig fills the box from the node, and SaveConfig rewrites the
 * node and records a translated summary read through SettingsDescription. Since it is both first
 * and last step, it rejects wizard navigation.
 */
using Belnolia.Client.Admin;
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Belnolia.Plugins.Client
{
    /// <summary>
    /// Interaction logic for WebChatMediaProviderPropertyPage.xaml
    /// </summary>
    public partial class WebChatMediaProviderPropertyPage : UserControl, IPropertyPage
    {
        private static TranslationContext m_TranslationContext = new TranslationContext("WebChatMediaProviderConfig");
        private static string Translate(string text)
        {
            return m_TranslationContext.Translate(text);
        }

        public WebChatMediaProviderPropertyPage()
        {
            // Layout follows the current culture, so right-to-left languages get a mirrored page.
            if (CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
                FlowDirection = System.Windows.FlowDirection.RightToLeft;
            else
                FlowDirection = System.Windows.FlowDirection.LeftToRight;
            InitializeComponent();
        }
        
        /// <summary>
        /// Stays empty until SaveConfig runs.
        /// </summary>
        string m_SettingsDescription = string.Empty;
        public string SettingsDescription
        {
            get { return m_SettingsDescription; }
        }

        public bool FirstStep
        {
            get { return true; }
        }

        public bool LastStep
        {
            get { return true; }
        }

        //IPropertyPage
        public void LoadConfig(XmlNode nde)
        {
            try
            {
                // An empty node leaves the box unchanged. A node without Destination makes
                // SelectSingleNode return null, and the resulting exception is swallowed, so the
                // box keeps its text.
                if (nde.ChildNodes.Count > 0)
                {
                    txtDestination.Text = nde.SelectSingleNode("Destination").InnerText;
                }
            }
            catch { }
        }
        public void SaveConfig(XmlNode nde)
        {
            StringBuilder sb = new StringBuilder();
            // For a destination "chat1" this yields a tab, then "Destination: chat1", then a
            // newline, using whatever translation the format string receives.
            sb.AppendFormat(Translate("\tDestination: {0}\n"), txtDestination.Text);
            m_SettingsDescription = sb.ToString();
            // All children are removed before appending, so after saving the node holds exactly
            // one Destination element.
            while (nde.ChildNodes.Count > 0)
                nde.RemoveChild(nde.ChildNodes[0]);
            XmlElement xml;
            // The element comes from the node's OwnerDocument, so nde must belong to a document.
            xml = nde.OwnerDocument.CreateElement("Destination");
            xml.InnerText = txtDestination.Text;
            nde.AppendChild(xml);
        }

        public void Next()
        {
            throw new NotSupportedException();
        }

        public void Previous()
        {
            throw new NotSupportedException();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Focus is queued at ContextIdle so it is applied after the newly visible control
                // has finished loading and layout.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                {
                    txtDestination.Focus();
                }));

            }
        }

    }
}
