/*
 * Tests plugin settings types that need no server. BucketSettings and MeasurementFields are read
 * from JSON shaped like the plugin's replies and turned back into request payloads.
 * ManitermSettings and ManitermCarrierSettings are checked for which values change and in what
 * order they notify. ZENDAVOTranscriberSettings is checked for its defaults and its webhook
 * address. FakeSession, declared at the end, also serves InfluxDBServiceTests: it holds one token
 * and answers every service key with itself, so all services share one location.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Belnolia.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class PluginsTests
    {
        /// <summary>
        /// One history bucket whose server keeps 86400 s (one day) while the plan asks 604800 s
        /// (seven days); its refresh of 15 divides its period of 60.
        /// </summary>
        const string PlanBucket = "{\"id\":\"b1\",\"role\":\"history\",\"existsOnServer\":true,\"serverRetentionSeconds\":86400,\"name\":\"stats_1m\",\"enabled\":true,\"description\":\"per minute\",\"retentionSeconds\":604800,\"shardSeconds\":86400,\"periodSeconds\":60,\"refreshSeconds\":15,\"coalesceMs\":0,\"heartbeatSeconds\":0,\"problem\":\"late\"}";

        [Fact]
        public void BucketSettingsGoBackAsTheirEditableValues()
        {
            var bucket = JsonConvert.DeserializeObject<BucketSettings>(PlanBucket);
            // The payload is serialized and parsed again so its property names and their order can
            // be checked.
            var sent = JObject.Parse(JsonConvert.SerializeObject(bucket.ToPayload()));

            // The server's state and the problem text stay behind; every editable value travels.
            Assert.Equal(new[] { "id", "name", "role", "enabled", "description", "retentionSeconds", "shardSeconds", "periodSeconds", "refreshSeconds", "coalesceMs", "heartbeatSeconds" },
                sent.Properties().Select(p => p.Name).ToArray());
            // Equal signatures after the round trip show that nothing Signature covers was lost.
            var back = JsonConvert.DeserializeObject<BucketSettings>(sent.ToString());
            Assert.Equal(bucket.Signature, back.Signature);
            Assert.Equal(15, back.RefreshSeconds);
            // RetentionDiverges compares the plan's retention with the server's: 604800 against
            // 86400.
            Assert.True(bucket.RetentionDiverges);
        }

        [Fact]
        public void APeriodThatTheRefreshNoLongerDividesResetsTheRefresh()
        {
            var bucket = JsonConvert.DeserializeObject<BucketSettings>(PlanBucket);
            // 40 / 15 leaves 10, so the refresh no longer divides the period and falls back to 0.
            bucket.PeriodSeconds = 40;
            Assert.Equal(0, bucket.RefreshSeconds);
            // The choices are 0 and every divisor of 40.
            Assert.Equal(new long[] { 0, 1, 2, 4, 5, 8, 10, 20, 40 }, bucket.RefreshChoices.Select(c => c.Seconds).ToArray());
            // A refresh of 0 reads as "completed periods only", and 604800 s is shown as 7 d.
            Assert.Equal("40 s / completed periods only / 7 d", bucket.Summary);
        }

        [Fact]
        public void MeasurementFieldsSendOnlyTheirSwitchesAndKeepToWhatThePluginCanEmit()
        {
            // talk can go to realtime and history; state can't go to history.
            var measurement = JsonConvert.DeserializeObject<MeasurementFields>(
                "{\"measurement\":\"agent\",\"fields\":[" +
                "{\"measurement\":\"agent\",\"name\":\"talk\",\"treatment\":\"cumulative\",\"canRealtime\":true,\"canHistory\":true,\"defaultRealtime\":true,\"defaultHistory\":false,\"realtime\":true,\"history\":false,\"historyNames\":2}," +
                "{\"measurement\":\"agent\",\"name\":\"state\",\"treatment\":\"flag\",\"canRealtime\":true,\"canHistory\":false,\"defaultRealtime\":true,\"defaultHistory\":false,\"realtime\":true,\"history\":false,\"historyNames\":1}]}");

            // SetAll turns history on only where canHistory allows, so state stays off.
            measurement.SetAll(true, true);
            Assert.Equal(new[] { true, false }, measurement.Fields.Select(f => f.History).ToArray());
            // Two fields in realtime and one in history; the 2 series per entity come from talk's
            // historyNames.
            Assert.Equal("2 in realtime, 1 in history — 2 history series per entity, in each history bucket", measurement.Summary);

            // The payload keeps only measurement, name and the two switches, in that order.
            var sent = JArray.Parse(JsonConvert.SerializeObject(measurement.Fields.Select(f => f.ToPayload())));
            Assert.Equal("[{\"measurement\":\"agent\",\"name\":\"talk\",\"realtime\":true,\"history\":true},{\"measurement\":\"agent\",\"name\":\"state\",\"realtime\":true,\"history\":false}]",
                sent.ToString(Formatting.None));

            // SetDefaults restores defaultRealtime and defaultHistory, which leaves no field
            // marked changed.
            measurement.SetDefaults();
            Assert.False(measurement.Fields.Any(f => f.IsChanged));
        }

        [Fact]
        public void ClearingTheManitermCampaignClearsThePrefixChoiceFirst()
        {
            // Both types are driven through dynamic, since the test reaches their properties by
            // name.
            foreach (INotifyPropertyChanged settings in new INotifyPropertyChanged[] { new ManitermSettings(), new ManitermCarrierSettings() })
            {
                dynamic maniterm = settings;
                Assert.Equal(ManitermAMDSettings.None, (ManitermAMDSettings)maniterm.AMDSettings);
                maniterm.ManitermCampaign = "spring";
                maniterm.ManitermCallerIdSelectionByPrefix = "+33";
                maniterm.AMDSettings = ManitermAMDSettings.Always;

                // The listener is added after the starting values are set, so only the
                // notifications caused by clearing the campaign are recorded.
                var told = new List<string>();
                settings.PropertyChanged += (sender, e) => told.Add(e.PropertyName);
                maniterm.ManitermCampaign = "";

                Assert.Null(maniterm.ManitermCallerIdSelectionByPrefix);
                // The prefix is cleared and announced before the campaign's own change.
                Assert.Equal(new[] { "ManitermCallerIdSelectionByPrefix", "ManitermCampaign" }, told);
                // Clearing the campaign leaves AMDSettings as it was.
                Assert.Equal(ManitermAMDSettings.Always, (ManitermAMDSettings)maniterm.AMDSettings);
            }
        }

        [Fact]
        public void TranscriberSettingsStartWithTheirDefaultsAndKeepWhatIsSet()
        {
            var settings = new ZENDAVOTranscriberSettings();
            Assert.Equal("ZENDAVO_Transcriber", settings.Id);
            Assert.Equal(new Dictionary<string, string> { { "default", "Main" } }, settings.RuleSets);
            Assert.Equal(TranscriberRecordingSource.Uri, settings.RecordingSource);
            Assert.Equal(TranscriberRecordingExtension.Wav, settings.RecordingExtension);
            Assert.Equal("Belnolia.Plugins.ZENDAVOTranscriberApplication, ZENDAVO.Transcriber", settings.GetPluginType());

            var told = new List<string>();
            settings.PropertyChanged += (sender, e) => told.Add(e.PropertyName);
            settings.RecordingExtension = TranscriberRecordingExtension.Mp3;
            settings.NCCServiceUri = "http://127.0.0.1:8080/ncc";
            settings.Password = "secret";
            // Editing the dictionary in place raises nothing; ReloadRuleSets then resets it to
            // "default" alone and announces RuleSets.
            settings.RuleSets["sales"] = "Sales";
            settings.ReloadRuleSets();

            Assert.Equal(TranscriberRecordingExtension.Mp3, settings.RecordingExtension);
            Assert.Equal("http://127.0.0.1:8080/ncc", settings.NCCServiceUri);
            Assert.Equal("secret", settings.Password);
            Assert.Equal(new[] { "default" }, settings.RuleSets.Keys.ToArray());
            Assert.Equal(new[] { "RecordingExtension", "NCCServiceUri", "Password", "RuleSets" }, told);
        }

        [Fact]
        public void SwitchingTheTranscriberWebhookOnPointsItAtTheAdminServer()
        {
            var settings = new ZENDAVOTranscriberSettings();
            // UsesWebhook is a non-public instance property, so it is reached by reflection.
            var usesWebhook = typeof(ZENDAVOTranscriberSettings).GetProperty("UsesWebhook", BindingFlags.NonPublic | BindingFlags.Instance);
            // The settings read the session from the AppDomain's "SessionInfo" data. Only the
            // scheme, host and port of its location are kept, and "/zendavo_transcriber" is
            // appended.
            AppDomain.CurrentDomain.SetData("SessionInfo", new FakeSession("token", "http://127.0.0.1:8088/admin/console?x=1"));
            try
            {
                usesWebhook.SetValue(settings, true);
                Assert.Equal("http://127.0.0.1:8088/zendavo_transcriber", settings.WebhookUri);
                Assert.True((bool)usesWebhook.GetValue(settings));

                usesWebhook.SetValue(settings, false);
                Assert.Null(settings.WebhookUri);
            }
            finally
            {
                // The AppDomain data is shared, so it is cleared even when an assertion fails.
                AppDomain.CurrentDomain.SetData("SessionInfo", null);
            }
        }
    }

    /// <summary>
    /// The admin console's signed-in session, as the console hands it to the plugin editors: its token and
    /// one location for every service key.
    /// </summary>
    class FakeSession : Belnolia.ISession, Belnolia.ISessionService
    {
        public FakeSession(string token, string location)
        {
            AuthenticationToken = token;
            Location = location;
        }

        public string AuthenticationToken { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Any service key returns this same object, so every service gets the one location and
        /// token.
        /// </summary>
        public Belnolia.ISessionService this[string service] { get { return this; } }
    }
}
