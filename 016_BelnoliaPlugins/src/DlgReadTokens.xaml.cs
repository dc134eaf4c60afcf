/*
 * Lists the plugin's read-only tokens and lets the user add one by description or delete the
 * selected one after confirming. After each successful change the list is read again, so the rows
 * come from the plugin rather than from a local edit. Errors land in the status text through
 * Describe, with reasons reported by the plugin shown as they are.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json;

namespace Belnolia.Plugins
{
    /// <summary>
    /// The read-only tokens: listed, added and deleted through the plugin.
    ///
    /// Deleting one cuts off whatever was using it, and cannot be undone - hence the ask.
    /// </summary>
    public partial class DlgReadTokens : Window
    {
        private readonly ObservableCollection<ReadToken> m_Tokens = new ObservableCollection<ReadToken>();

        public DlgReadTokens()
        {
            if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
                FlowDirection = FlowDirection.RightToLeft;
            else
                FlowDirection = FlowDirection.LeftToRight;

            InitializeComponent();

            Title = InfluxDBSettingsEditor.Translate("Read-only tokens...");

            Tokens.ItemsSource = m_Tokens;

            Loaded += DlgReadTokens_Loaded;
        }

        private async void DlgReadTokens_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // A failed read leaves the old rows and the Delete button as they were, because both
            // are reset only after the reply arrives.
            Status.Text = InfluxDBSettingsEditor.Translate("Reading the tokens...");

            try
            {
                var response = await InfluxDBService.GetTokensAsync();

                m_Tokens.Clear();
                // Clearing the rows drops any selection, so Delete is switched off to match.
                DeleteButton.IsEnabled = false;

                if (response != null && response.Tokens != null)
                {
                    foreach (var token in response.Tokens)
                        m_Tokens.Add(token);
                }

                Status.Text = m_Tokens.Count == 0
                    ? InfluxDBSettingsEditor.Translate("No read-only token yet. Add one and paste it into whatever has to read the data.")
                    : string.Empty;
            }
            catch (Exception error)
            {
                Status.Text = Describe(error);
            }
        }

        private void Tokens_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DeleteButton.IsEnabled = Tokens.SelectedItem != null;
        }

        private async void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces are dropped, so an all-blank description is refused just like an
            // empty one.
            string description = NewDescription.Text == null ? string.Empty : NewDescription.Text.Trim();

            if (string.IsNullOrEmpty(description))
            {
                Status.Text = InfluxDBSettingsEditor.Translate("Give the token a description first, so it can be told apart later.");
                return;
            }

            // Create is off during the call so a second click cannot send a second create. The
            // finally turns it back on whatever the outcome.
            CreateButton.IsEnabled = false;

            try
            {
                var created = await InfluxDBService.CreateTokenAsync(description);

                // The box is emptied only on success, so a failed attempt keeps the typed text for
                // another try.
                NewDescription.Text = string.Empty;

                await LoadAsync();

                // This replaces the status the reload just set. With a null reply, the reload's
                // status stays.
                if (created != null)
                    Status.Text = string.Format(InfluxDBSettingsEditor.Translate("Added \"{0}\". Its value is in the list, ready to copy."), created.Description);
            }
            catch (Exception error)
            {
                Status.Text = Describe(error);
            }
            finally
            {
                CreateButton.IsEnabled = true;
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = Tokens.SelectedItem as ReadToken;
            if (selected == null)
            {
                Status.Text = InfluxDBSettingsEditor.Translate("Select the token to delete first.");
                return;
            }

            var confirmation = new Belnolia.Client.Controls.ConfirmationDialog()
            {
                MessageText = string.Format(InfluxDBSettingsEditor.Translate("Delete the token \"{0}\"?\n\nAnything using it stops being able to read, and it cannot be recovered."), selected.Description),
                Owner = this
            };

            // Only an explicit true goes on. False or null, such as a closed dialog, cancels
            // without calling the plugin.
            if (Belnolia.Client.DialogExtensions.ShowPriorityDialog(confirmation, false) != true)
                return;

            DeleteButton.IsEnabled = false;

            try
            {
                await InfluxDBService.DeleteTokenAsync(selected.Id);
                await LoadAsync();
            }
            catch (Exception error)
            {
                Status.Text = Describe(error);
            }
            finally
            {
                // Follows the selection as it stands after the reload, or the earlier selection if
                // the delete failed.
                DeleteButton.IsEnabled = Tokens.SelectedItem != null;
            }
        }

        private static string Describe(Exception ex)
        {
            // A reply from the plugin carries a readable reason in "error"; a dead connection does not.
            if (ex is InfluxDBServiceException)
                return ex.Message;

            return string.Format(InfluxDBSettingsEditor.Translate("Could not reach the InfluxDB plugin on the application server: {0}"), ex.Message);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
