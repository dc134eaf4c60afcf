/*
 * Edits the per-measurement field settings reported by the plugin and posts them back. The
 * measurements list drives the fields grid: selecting one shows its fields and enables the bulk
 * buttons. All fields are walked in one fixed order, measurement then field. That order is used
 * both for the baseline of signatures taken at load and for the comparison in HasChanges, so the
 * two line up by position. Apply posts every field of every measurement, reloads while keeping the
 * selected measurement, and reports counts from the reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json;

namespace Belnolia.Plugins
{
    /// <summary>
    /// The catalogue of fields, measurement by measurement.
    /// </summary>
    public partial class DlgFieldPlan : Window
    {
        private readonly ObservableCollection<MeasurementFields> m_Measurements = new ObservableCollection<MeasurementFields>();
        /// <summary>
        /// Field signatures in AllFields order, as loaded. A measurement with no field list adds
        /// nothing here.
        /// </summary>
        private readonly List<string> m_Baseline = new List<string>();

        public DlgFieldPlan()
        {
            if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
                FlowDirection = FlowDirection.RightToLeft;
            else
                FlowDirection = FlowDirection.LeftToRight;

            InitializeComponent();

            Title = InfluxDBSettingsEditor.Translate("Fields...");

            Measurements.ItemsSource = m_Measurements;

            Loaded += DlgFieldPlan_Loaded;
        }

        private async void DlgFieldPlan_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        /// <summary>
        /// Measurements with a null field list are skipped, so the baseline and the comparison see
        /// the same sequence.
        /// </summary>
        private IEnumerable<FieldSettings> AllFields
        {
            get
            {
                foreach (var measurement in m_Measurements)
                {
                    if (measurement.Fields == null) continue;

                    foreach (var field in measurement.Fields)
                        yield return field;
                }
            }
        }

        private async Task LoadAsync()
        {
            ApplyButton.IsEnabled = false;
            // The bulk buttons are turned back on only by the selection handler, so they stay off
            // when the load fails or finds nothing.
            SetBulkEnabled(false);
            Status.Text = InfluxDBSettingsEditor.Translate("Reading the fields...");

            try
            {
                var response = await InfluxDBService.GetFieldsAsync();

                // This runs before the list is cleared, because AllFields reads the measurements
                // still in it.
                foreach (var field in AllFields)
                    field.PropertyChanged -= Field_PropertyChanged;

                // A reload keeps the measurement that was being edited, if it is still there,
                // instead of dropping back to the first one in the list.
                string selected = Selected == null ? null : Selected.Measurement;

                m_Measurements.Clear();
                m_Baseline.Clear();

                if (response != null && response.Measurements != null)
                {
                    foreach (var measurement in response.Measurements)
                    {
                        measurement.Watch();
                        m_Measurements.Add(measurement);

                        if (measurement.Fields == null) continue;

                        foreach (var field in measurement.Fields)
                        {
                            m_Baseline.Add(field.Signature);
                            field.PropertyChanged += Field_PropertyChanged;
                        }
                    }
                }

                // Also reached with a null reply or a null measurement list.
                if (m_Measurements.Count == 0)
                {
                    Status.Text = InfluxDBSettingsEditor.Translate("The plugin reported no field. Check that it is running and configured, then reopen this window.");
                    return;
                }

                // Example: with "cpu" selected before the reload and a reply listing "mem" then
                // "cpu", "cpu" is selected again. If "cpu" is gone, "mem" is selected.
                Measurements.SelectedItem = m_Measurements.FirstOrDefault(m => string.Equals(m.Measurement, selected, StringComparison.Ordinal)) ?? m_Measurements[0];

                ApplyButton.IsEnabled = false;
                // The reply is non-null here, because a null reply leaves the list empty and
                // returns above.
                Status.Text = response.Source ?? string.Empty;
            }
            catch (Exception error)
            {
                Status.Text = Describe(error);
            }
        }

        /// <summary>
        /// Returns null when the list control does not exist yet or nothing is selected.
        /// </summary>
        private MeasurementFields Selected
        {
            get
            {
                if (Measurements == null) return null;
                return Measurements.SelectedItem as MeasurementFields;
            }
        }

        private void Field_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyButton.IsEnabled = HasChanges();
        }

        /// <summary>
        /// Walks the fields in the baseline's order. Example: with 3 baseline entries, a fourth
        /// field returns true at the index check. Two fields leave index at 2 and return true at
        /// the end. Three unchanged fields return false.
        /// </summary>
        private bool HasChanges()
        {
            int index = 0;
            foreach (var field in AllFields)
            {
                if (index >= m_Baseline.Count) return true;
                if (!string.Equals(field.Signature, m_Baseline[index], StringComparison.Ordinal)) return true;
                index++;
            }

            return index != m_Baseline.Count;
        }

        private void Measurements_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var current = Selected;
            // The grid is bound straight to the selected measurement's own field objects, so edits
            // there change the objects that AllFields later sends.
            Fields.ItemsSource = (current == null) ? null : current.Fields;
            SetBulkEnabled(current != null);
        }

        private void SetBulkEnabled(bool enabled)
        {
            AllButton.IsEnabled = enabled;
            NoneButton.IsEnabled = enabled;
            DefaultsButton.IsEnabled = enabled;
        }

        private void AllButton_Click(object sender, RoutedEventArgs e)
        {
            // Called on the selected measurement only; does nothing when no measurement is
            // selected.
            if (Selected != null) Selected.SetAll(true, true);
        }

        private void NoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null) Selected.SetAll(false, false);
        }

        private void DefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null) Selected.SetDefaults();
        }

        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyButton.IsEnabled = false;
            Status.Text = InfluxDBSettingsEditor.Translate("Applying...");

            try
            {
                // Posts every field of every measurement, not only the shown ones.
                var response = await InfluxDBService.SetFieldsAsync(AllFields);

                var messages = new List<string>();

                if (response != null)
                {
                    // A null changed list counts as 0. Example: a reply with 40 applied, 2 changed
                    // names and 5 overrides reads "40 field(s) applied, 2 changed, 5 differing
                    // from the defaults."
                    messages.Add(string.Format(InfluxDBSettingsEditor.Translate("{0} field(s) applied, {1} changed, {2} differing from the defaults."), response.Applied, response.Changed == null ? 0 : response.Changed.Count, response.Overrides));

                    if (response.Unknown > 0)
                        messages.Add(string.Format(InfluxDBSettingsEditor.Translate("{0} field(s) were ignored: this version of the plugin does not have them."), response.Unknown));

                    if (!string.IsNullOrEmpty(response.Summary))
                        messages.Add(response.Summary);
                }

                // The reload replaces the field objects and the baseline with the plugin's state.
                // Its Source text, or its error, then ends the message list.
                await LoadAsync();

                // The reload's own status follows the outcome of the apply.
                if (!string.IsNullOrEmpty(Status.Text))
                    messages.Add(Status.Text);

                Status.Text = string.Join(Environment.NewLine, messages);
            }
            catch (Exception error)
            {
                Status.Text = Describe(error);
                // After a failed apply nothing was reloaded, so Apply comes back on while the
                // edits still differ from the baseline.
                ApplyButton.IsEnabled = HasChanges();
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
