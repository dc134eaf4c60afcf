#pragma warning disable 1591

namespace Belnolia.Plugins {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    
    
    /// <summary>
    /// ZENDAVOTranscriberSettingsEditor
    /// </summary>
    [ZalriRex.SettingsEditor(SettingsTypeName="Belnolia.Plugins.ZENDAVOTranscriberSettings")]
    public class ZENDAVOTranscriberSettingsEditor : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {


#line 66 "..\..\..\NCSTranscriberSettingsEditor.xaml"
        internal System.Windows.Controls.PasswordBox Pwd;

#line default
#line hidden


#line 205 "..\..\..\NCSTranscriberSettingsEditor.xaml"
        internal Belnolia.Client.Controls.BelnoliaDetailedCheckBox chkWebhook;

#line default
#line hidden


#line 222 "..\..\..\NCSTranscriberSettingsEditor.xaml"
        internal Belnolia.Client.Controls.BelnoliaDetailedCheckBox chkAdvanced;

#line default
#line hidden
        
        private bool _contentLoaded;
        private static Belnolia.TranslationContext TranslationContext = new Belnolia.TranslationContext("ZENDAVOTranscriberSettings");
        public static string Translate(string text) {
            return TranslationContext.Translate(text);
	    }
        /// <summary>
        /// ZENDAVOTranscriberSettingsEditor
        /// </summary>
        public ZENDAVOTranscriberSettingsEditor() {
            InitializeComponent();
            this.DataContextChanged += ZENDAVOTranscriberSettingsEditor_DataContextChanged;
        }
        private void ZENDAVOTranscriberSettingsEditor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (this.DataContext != null && !string.IsNullOrEmpty((this.DataContext as ZENDAVOTranscriberSettings).Password))
                {
                    Pwd.Password = (this.DataContext as ZENDAVOTranscriberSettings).Password;
                }
            }
            catch { };
        }
        private void PasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if ((this.DataContext as ZENDAVOTranscriberSettings).Password != (sender as PasswordBox).Password)
                {
                    (this.DataContext as ZENDAVOTranscriberSettings).Password = (sender as PasswordBox).Password;
                    (this.DataContext as ZENDAVOTranscriberSettings).Authorization = null;
                }
            }
            catch { };
        }
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ZENDAVO.TranscriberSettings;component/ncstranscribersettingseditor.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\NCSTranscriberSettingsEditor.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Pwd = ((System.Windows.Controls.PasswordBox)(target));
            
            #line 66 "..\..\..\NCSTranscriberSettingsEditor.xaml"
            this.Pwd.PasswordChanged += new System.Windows.RoutedEventHandler(this.PasswordBox_PasswordChanged);
            
            #line default
            #line hidden
            return;
            case 2:
            this.chkWebhook = ((Belnolia.Client.Controls.BelnoliaDetailedCheckBox)(target));
            return;
            case 3:
            this.chkAdvanced = ((Belnolia.Client.Controls.BelnoliaDetailedCheckBox)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}


#pragma warning restore 1591
