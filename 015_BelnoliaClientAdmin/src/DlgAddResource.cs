/*
 * Wizard dialog that creates a Resource: on finish it builds one through the AdminCore data
 * context, assigns the caller-set GroupKey and typed description, adds it to the core's Resources,
 * exposes it as Created and closes with a true result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
namespace Belnolia.Client.Admin {
    public partial class DlgAddResource : System.Windows.Window {
        public DlgAddResource(){
            // Flow direction is set before InitializeComponent so the loaded layout follows
            // right-to-left cultures.
            if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft){
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }
            else{
                this.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            }
            this.InitializeComponent();
        }
        private static string Translate(string text) {
            return m_TranslationContext.Translate(text);
        }
        private void TextBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Refreshes only on becoming visible, so the summary shows the description typed on
            // earlier pages.
            if (!((bool)(e.NewValue))){
                return;
            }
            TextBlock textBlock = (sender as TextBlock);
            if ((textBlock != null)){
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                text.AppendFormat(Translate("Description: {0}\n"), this.txtDescription.Text);
                textBlock.Text = text.ToString();
            }
        }
        private void WizControl_WizardFinished(object sender, RoutedEventArgs e) {
            // DataContext must be an AdminCore; otherwise core is null and Create throws.
            AdminCore core = (this.DataContext as AdminCore);
            Resource ressObj = core.Create<Resource>();
            ressObj.GroupKey = this.GroupKey;
            ressObj.Description = this.txtDescription.Text;
            ressObj.Location.TargetId = "defaultlocation+++++++++++++++++";
            core.Resources.Add(ressObj);
            this.Created = ressObj;
            // Setting DialogResult closes a dialog opened with ShowDialog, which then returns
            // true.
            this.DialogResult = true;
        }
        public Resource Created {
            get;
            internal set;
        }
        public string GroupKey {
            get;
            set;
        }
        private static Belnolia.TranslationContext m_TranslationContext = new Belnolia.TranslationContext("DlgAddResource");
    }
}
