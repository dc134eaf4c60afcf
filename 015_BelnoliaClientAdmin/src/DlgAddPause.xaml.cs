/*
 * Provides a wizard dialog that collects a description for a new Pause. When the summary text
 * block becomes visible it shows the entered description, and on finish the dialog creates the
 * Pause through the AdminCore in DataContext, tags it with GroupKey, adds it to Pauses, exposes it
 * through Created and sets DialogResult to true. Callers must set DataContext to an AdminCore, and
 * should set GroupKey, before the wizard finishes.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Globalization;



using Belnolia;
using Belnolia.Client.Admin;
using Belnolia.Client.Controls;

namespace Belnolia.Client.Admin
{
    /// <summary>
    /// Interaction logic for DlgAddPause.xaml
    /// </summary>
    public partial class DlgAddPause : Window
    {
        static Belnolia.TranslationContext m_TranslationContext = new Belnolia.TranslationContext("DlgAddPause");
        static string Translate(string text)
        {
            return m_TranslationContext.Translate(text);
        }

        public DlgAddPause()
        {
            // Mirrors the window layout for right-to-left cultures.
            if (CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
                this.FlowDirection = FlowDirection.RightToLeft;
            else
                this.FlowDirection = FlowDirection.LeftToRight;

            InitializeComponent();
        }

        #region Public Properties

        public Pause Created
        {
            get;
            internal set;
        }

        public string GroupKey
        {
            get;
            set;
        }
        #endregion

        #region Event for Wizard Desktop

        private void TextBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The summary is rebuilt only when the block becomes visible; hiding it leaves the
            // text unchanged.
            if (!((bool)e.NewValue))
                return;

            TextBlock block = sender as TextBlock;

            if (block != null)
            {
                StringBuilder str = new StringBuilder();

                #region Description
                // The format string is translated before formatting, so each translation must keep
                // the {0} placeholder.
                str.AppendFormat(Translate("Description: {0}\n"), txtDescription.Text);
                #endregion

                block.Text = str.ToString();
            }
        }

        private void WizControl_WizardFinished(object sender, RoutedEventArgs e)
        {
            var wizardCtrl = this.DataContext as AdminCore;
            var pause = wizardCtrl.Create<Pause>();
            pause.GroupKey = GroupKey;
            pause.Description = txtDescription.Text;

            wizardCtrl.Pauses.Add(pause);

            // Within this class, Created is assigned only here, so it stays null unless the wizard
            // finishes.
            this.Created = pause;

            DialogResult = true;
        }
        #endregion
    }
}
