/*
 * Edits the settings whose type name the attribute gives, tracking unsaved connection values and
 * opening the bucket, field and token dialogs. On each DataContext change it snapshots ServiceUri,
 * Organization and Token, then subscribes to the settings' changes; every change compares the
 * current values with that snapshot and shows or hides UnsavedHint.
 */
namespace Belnolia.Plugins
{
  using System.Windows;

  [ZalriRex.SettingsEditor( SettingsTypeName = "Belnolia.Plugins.InfluxDBSettings" )]
  public partial class InfluxDBSettingsEditor
  {
    private static TranslationContext TranslationContext = new TranslationContext( "InfluxDBSettings" );

    private InfluxDBSettings m_Bound;
    // What the settings held when they were bound, so a change waiting to be
    // saved is shown.
    private string m_SavedServiceUri;
    private string m_SavedOrganization;
    private string m_SavedToken;

    public static string Translate( string text )
    {
      return TranslationContext.Translate( text );
    }

    public InfluxDBSettingsEditor()
    {
      this.InitializeComponent();
      this.DataContextChanged += this.Editor_DataContextChanged;
    }

    private void Editor_DataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
      // Detaches from the previous settings so their changes no longer update this editor.
      if ( m_Bound != null )
        m_Bound.PropertyChanged -= this.Settings_PropertyChanged;

      m_Bound = e.NewValue as InfluxDBSettings;
      if ( m_Bound != null )
      {
        // The snapshot is the baseline for the hint until the DataContext changes again.
        m_SavedServiceUri = m_Bound.ServiceUri;
        m_SavedOrganization = m_Bound.Organization;
        m_SavedToken = m_Bound.Token;
        m_Bound.PropertyChanged += this.Settings_PropertyChanged;
      }

      // Also runs when the new value is not InfluxDBSettings, which hides the hint.
      this.UpdateUnsavedHint();
    }

    private void Settings_PropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
    {
      this.UpdateUnsavedHint();
    }

    private void UpdateUnsavedHint()
    {
      // A change may be raised off the UI thread, so the update is queued to the dispatcher and
      // runs there.
      if ( !this.Dispatcher.CheckAccess() )
      {
        this.Dispatcher.BeginInvoke( this.UpdateUnsavedHint );
        return;
      }

      // Null and empty count as equal, so they never show the hint; the comparison is ordinal.
      var unsaved = ( m_Bound != null ) && ( ( !string.Equals( m_Bound.ServiceUri ?? string.Empty, m_SavedServiceUri ?? string.Empty ) ) || ( !string.Equals( m_Bound.Organization ?? string.Empty, m_SavedOrganization ?? string.Empty ) ) || ( !string.Equals( m_Bound.Token ?? string.Empty, m_SavedToken ?? string.Empty ) ) );
      this.UnsavedHint.Visibility = unsaved ? Visibility.Visible : Visibility.Collapsed;
    }


    private void BucketsButton_Click( object sender, RoutedEventArgs e )
    {
      this.Show( new DlgBucketPlan() );
    }

    private void FieldsButton_Click( object sender, RoutedEventArgs e )
    {
      this.Show( new DlgFieldPlan() );
    }

    private void TokensButton_Click( object sender, RoutedEventArgs e )
    {
      this.Show( new DlgReadTokens() );
    }


    private void Show( Window dialog )
    {
      // Owned by the editor's window; ShowDialog blocks until the dialog closes.
      dialog.Owner = Window.GetWindow( this );
      dialog.ShowDialog();
    }
  }
}
