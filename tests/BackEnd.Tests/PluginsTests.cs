using System.Collections.Generic;
using System.Linq;
using Belnolia.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class PluginsTests
    {
        const string PlanBucket = "{\"id\":\"b1\",\"role\":\"history\",\"existsOnServer\":true,\"serverRetentionSeconds\":86400,\"name\":\"stats_1m\",\"enabled\":true,\"description\":\"per minute\",\"retentionSeconds\":604800,\"shardSeconds\":86400,\"periodSeconds\":60,\"refreshSeconds\":15,\"coalesceMs\":0,\"heartbeatSeconds\":0,\"problem\":\"late\"}";

        [Fact]
        public void BucketSettingsGoBackAsTheirEditableValues()
        {
            var bucket = JsonConvert.DeserializeObject<BucketSettings>(PlanBucket);
            var sent = JObject.Parse(JsonConvert.SerializeObject(bucket.ToPayload()));

            // The server's state and the problem text stay behind; every editable value travels.
            Assert.Equal(new[] { "id", "name", "role", "enabled", "description", "retentionSeconds", "shardSeconds", "periodSeconds", "refreshSeconds", "coalesceMs", "heartbeatSeconds" },
                sent.Properties().Select(p => p.Name).ToArray());
            var back = JsonConvert.DeserializeObject<BucketSettings>(sent.ToString());
            Assert.Equal(bucket.Signature, back.Signature);
            Assert.Equal(15, back.RefreshSeconds);
            Assert.True(bucket.RetentionDiverges);
        }

        [Fact]
        public void APeriodThatTheRefreshNoLongerDividesResetsTheRefresh()
        {
            var bucket = JsonConvert.DeserializeObject<BucketSettings>(PlanBucket);
            bucket.PeriodSeconds = 40;
            Assert.Equal(0, bucket.RefreshSeconds);
            Assert.Equal(new long[] { 0, 1, 2, 4, 5, 8, 10, 20, 40 }, bucket.RefreshChoices.Select(c => c.Seconds).ToArray());
            Assert.Equal("40 s / completed periods only / 7 d", bucket.Summary);
        }

        [Fact]
        public void MeasurementFieldsSendOnlyTheirSwitchesAndKeepToWhatThePluginCanEmit()
        {
            var measurement = JsonConvert.DeserializeObject<MeasurementFields>(
                "{\"measurement\":\"agent\",\"fields\":[" +
                "{\"measurement\":\"agent\",\"name\":\"talk\",\"treatment\":\"cumulative\",\"canRealtime\":true,\"canHistory\":true,\"defaultRealtime\":true,\"defaultHistory\":false,\"realtime\":true,\"history\":false,\"historyNames\":2}," +
                "{\"measurement\":\"agent\",\"name\":\"state\",\"treatment\":\"flag\",\"canRealtime\":true,\"canHistory\":false,\"defaultRealtime\":true,\"defaultHistory\":false,\"realtime\":true,\"history\":false,\"historyNames\":1}]}");

            measurement.SetAll(true, true);
            Assert.Equal(new[] { true, false }, measurement.Fields.Select(f => f.History).ToArray());
            Assert.Equal("2 in realtime, 1 in history — 2 history series per entity, in each history bucket", measurement.Summary);

            var sent = JArray.Parse(JsonConvert.SerializeObject(measurement.Fields.Select(f => f.ToPayload())));
            Assert.Equal("[{\"measurement\":\"agent\",\"name\":\"talk\",\"realtime\":true,\"history\":true},{\"measurement\":\"agent\",\"name\":\"state\",\"realtime\":true,\"history\":false}]",
                sent.ToString(Formatting.None));

            measurement.SetDefaults();
            Assert.False(measurement.Fields.Any(f => f.IsChanged));
        }
    }
}
