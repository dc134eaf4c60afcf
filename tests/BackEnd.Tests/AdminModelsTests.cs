using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Newtonsoft.Json;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class AdminModelsTests
    {
        static T Read<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { ContractResolver = ApiHelper.ContractResolver });
        }

        [Fact]
        public void TrackedBodyRecordsOnlyTheSetProperties()
        {
            var data = Read<PromptData>("{\"Description\":\"welcome\",\"Language\":null}");
            Assert.Equal(new[] { "Description", "Language" }, ApiHelper.GetModifiedProperties(data).OrderBy(p => p));
        }

        [Fact]
        public void NestedTrackedBodyRecordsDottedNames()
        {
            var data = Read<OutboundActivityData>("{\"Callback\":{\"EnqueueCallbacks\":true}}");
            Assert.Equal(new[] { "Callback", "Callback.EnqueueCallbacks" }, ApiHelper.GetModifiedProperties(data).OrderBy(p => p));
        }

        [Fact]
        public void UntrackedTypeRecordsNothingAndRemoveClears()
        {
            var summary = Read<PromptSummary>("{\"Id\":\"p1\"}");
            Assert.Empty(ApiHelper.GetModifiedProperties(summary));

            var data = Read<TransportCostData>("{\"SourceCost\":2.5}");
            ApiHelper.RemoveModifiedProperties(data);
            Assert.Empty(ApiHelper.GetModifiedProperties(data));
        }

        [Fact]
        public void CreationDataRequiresItsRequiredMember()
        {
            Assert.Throws<JsonSerializationException>(() => Read<PromptCreationData>("{\"GroupKey\":\"g\"}"));
        }
    }
}
