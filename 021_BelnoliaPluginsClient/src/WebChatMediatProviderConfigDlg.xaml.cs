/*
 * A modal wizard window edits the Destination setting, reading and writing one Destination element
 * in an XML config node. Finishing the wizard sets DialogResult to true, which is how ShowDialog
 * reports success to its caller. A summary text block rebuilds its text from the text box each
 * time it becomes visible.
 */
using Belnolia.Client.Admin;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Belnolia.Plugins.Client
{
    /// <summary>
    /// Interaction logic for WebChatMediaProviderConfig.xaml
    /// </summary>
    public partial class WebChatMediatProviderConfigDlg : Window
    {
        private static TranslationContext m_TranslationContext = new TranslationContext("WebChatMediaProviderConfig");
        private static string Translate(string text)
        {
            return m_TranslationContext.Translate(text);
        }

        public WebChatMediatProviderConfigDlg()
        {
            if (CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
                FlowDirection = FlowDirection.RightToLeft;
            else
                FlowDirection = FlowDirection.LeftToRight;
            InitializeComponent();
        }

        private void WizControl_WizardFinished(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void TextBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible refreshes the summary, so it shows whatever was typed
            // before it appeared.
            if ((bool)e.NewValue == false) return;
            TextBlock tb = sender as TextBlock;
            if (tb == null) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(Translate("Destination: {0}\n"), txtDestination.Text);
            tb.Text = sb.ToString();
        }

        //config
        public void Initialize(AdminCore core)
        {

        }
        public void LoadConfig(XmlNode nde)
        {
            try
            {
                if (nde.ChildNodes.Count > 0)
                {
                    // A missing Destination element raises an exception that is swallowed, leaving
                    // the text box as it was.
                    txtDestination.Text = nde.SelectSingleNode("Destination").InnerText;
                }
            }
            catch { }
        }
        public void SaveConfig(XmlNode nde)
        {
            // Clearing first keeps exactly one Destination element in the node.
            while (nde.ChildNodes.Count > 0)
                nde.RemoveChild(nde.ChildNodes[0]);
            XmlElement xml;
            xml = nde.OwnerDocument.CreateElement("Destination");
            xml.InnerText = txtDestination.Text;
            nde.AppendChild(xml);
        }
    }
}
