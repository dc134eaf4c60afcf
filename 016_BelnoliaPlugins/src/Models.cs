/*
 * Newtonsoft.Json shapes of the plugin's replies, with each property bound to its JSON key by
 * attribute. Keys absent from a reply leave the property at its default.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Belnolia.Plugins
{
    /// <summary>
    /// Read by ErrorOf to take the plugin's error text out of any reply.
    /// </summary>
    internal class ErrorResponse
    {
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    internal class PlanResponse
    {
        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("configBucket")]
        public string ConfigBucket { get; set; }

        [JsonProperty("buckets")]
        public List<BucketSettings> Buckets { get; set; }

        [JsonProperty("periods")]
        public List<int> Periods { get; set; }
    }

    internal class FieldPlanResponse
    {
        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("configBucket")]
        public string ConfigBucket { get; set; }

        [JsonProperty("measurements")]
        public List<MeasurementFields> Measurements { get; set; }
    }

    /// <summary>
    /// Counts from a setfields reply. Changed is a list, so the dialog shows its count and treats
    /// null as 0.
    /// </summary>
    internal class SetFieldsResponse
    {
        [JsonProperty("applied")]
        public int Applied { get; set; }

        [JsonProperty("unknown")]
        public int Unknown { get; set; }

        [JsonProperty("changed")]
        public List<string> Changed { get; set; }

        [JsonProperty("overrides")]
        public int Overrides { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }
    }
}
