using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Belnolia.Api.Core
{
    /// <summary>The body of a 400 answer: Web API's message and the errors per model key.</summary>
    [DataContract]
    public class InvalidModelStateModel
    {
        [DataMember(Order = 0)]
        public string Message { get; set; }

        [DataMember(Order = 1)]
        public Dictionary<string, string[]> ModelState { get; set; }
    }
}

namespace Belnolia.Api.Core.Models
{
}

namespace Belnolia.Api.Statistics.Models
{
}

namespace Belnolia.Api.Subscriptions.v1_2
{
}

namespace Belnolia.Api.Subscriptions.v1_3
{
}
