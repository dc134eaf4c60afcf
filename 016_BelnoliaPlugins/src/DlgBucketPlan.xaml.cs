/*
 * Lets the user edit the bucket plan read from the plugin and send it back. On load, every bucket
 * from the reply goes into m_All, and its signature goes into m_Baseline at the same index. Only
 * the history buckets reach the grid, through m_Shown. Any property change on a tracked bucket
 * re-runs the comparison that enables Apply. Apply sends the full list, hidden buckets included,
 * then reloads and shows the plugin's messages followed by the reload's own status.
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
    /// The bucket plan, one line per history bucket, with the changes still to apply to it.
    /// </summary>
    public partial class DlgBucketPlan : Window
    {
        /// <summary>
        /// Every bucket of the plan, in reply order. This list, not the filtered grid list, is what
        /// Apply sends back.
        /// </summary>
        private readonly List<BucketSettings> m_All = new List<BucketSettings>();
        private readonly ObservableCollection<BucketSettings> m_Shown = new ObservableCollection<BucketSettings>();
        /// <summary>
        /// Signatures taken at load, matched by index to m_All. HasChanges relies on both lists
        /// being filled in the same loop.
        /// </summary>
        private readonly List<string> m_Baseline = new List<string>();

        public DlgBucketPlan()
        {
            if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
                FlowDirection = FlowDirection.RightToLeft;
            else
                FlowDirection = FlowDirection.LeftToRight;

            InitializeComponent();

            Title = InfluxDBSettingsEditor.Translate("Buckets...");

            Buckets.ItemsSource = m_Shown;

            Loaded += DlgBucketPlan_Loaded;
        }

        private async void DlgBucketPlan_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Apply stays off while reading and after a failed read; only a later edit can turn it
            // back on.
            ApplyButton.IsEnabled = false;
            Status.Text = InfluxDBSettingsEditor.Translate("Reading the plan...");

            try
            {
                var response = await InfluxDBService.GetPlanAsync();

                // Handlers come off the old buckets before those are dropped, so an object no
                // longer listed cannot toggle Apply. This runs only once the read has succeeded,
                // so a failed read keeps the previous rows, baseline and handlers.
                foreach (var bucket in m_All)
                    bucket.PropertyChanged -= Bucket_PropertyChanged;

                m_All.Clear();
                m_Shown.Clear();
                m_Baseline.Clear();

                if (response != null && response.Buckets != null)
                {
                    foreach (var bucket in response.Buckets)
                    {
                        m_All.Add(bucket);
                        m_Baseline.Add(bucket.Signature);
                        bucket.PropertyChanged += Bucket_PropertyChanged;

                        // Non-history buckets are still tracked and sent back, only not shown.
                        if (bucket.IsHistory)
                            m_Shown.Add(bucket);
                    }
                }

                // An empty grid counts as no plan, even when the reply held non-history buckets.
                if (m_Shown.Count == 0)
                {
                    Status.Text = InfluxDBSettingsEditor.Translate("No bucket plan was found. Run the provisioning collection to create the buckets and write the plan, then reopen this window.");
                    return;
                }

                ApplyButton.IsEnabled = false;
                Status.Text = string.Empty;
            }
            catch (Exception error)
            {
                Status.Text = Describe(error);
            }
        }

        private void Bucket_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyButton.IsEnabled = HasChanges();
        }

        /// <summary>
        /// Compares each bucket's current signature with the one recorded at load, position by
        /// position. Example: with baseline "a","b", editing the second bucket so its signature
        /// reads "c" gives true; editing it back to "b" gives false and turns Apply off again.
        /// </summary>
        private bool HasChanges()
        {
            if (m_All.Count != m_Baseline.Count)
                return true;

            for (int i = 0; i < m_All.Count; i++)
            {
                if (!string.Equals(m_All[i].Signature, m_Baseline[i], StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyButton.IsEnabled = false;
            Status.Text = InfluxDBSettingsEditor.Translate("Applying...");

            try
            {
                var response = await InfluxDBService.SetPlanAsync(m_All);

                // Messages are joined in this order: the applied lines, the retired names, the
                // reload note, then the reload's own status.
                var messages = new List<string>();

                if (response != null && response.Applied != null)
                    messages.AddRange(response.Applied);

                if (response != null && response.Retired != null && response.Retired.Count > 0)
                    messages.Add(string.Format(InfluxDBSettingsEditor.Translate("Retired from the plan after a rename: {0}"), string.Join(", ", response.Retired)));

                if (response != null && !string.IsNullOrEmpty(response.Reload))
                    messages.Add(response.Reload);

                // The reload replaces the buckets and baseline with the plugin's saved state. If
                // the reload fails, its catch puts the error in Status, and that error is then
                // appended below.
                await LoadAsync();

                // The reload's own status follows the outcome of the apply.
                if (!string.IsNullOrEmpty(Status.Text))
                    messages.Add(Status.Text);

                Status.Text = string.Join(Environment.NewLine, messages);
            }
            catch (Exception error)
            {
                Status.Text = Describe(error);
                // After a failed apply nothing was reloaded, so the edits are still pending. Apply
                // comes back on if they still differ from the baseline.
                ApplyButton.IsEnabled = HasChanges();
            }
        }

        /// <summary>
        /// Errors the plugin reported are shown as they are; any other exception, such as a network
        /// failure, is wrapped in the could-not-reach wording.
        /// </summary>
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
