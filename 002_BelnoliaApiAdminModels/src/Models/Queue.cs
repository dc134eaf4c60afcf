/*
 * Declares the queue contracts: an empty Summary subclass, a read model with required Id and
 * Description, and creation and update payloads with a single optional Description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// The TeamQueue link embeds this type to refer to a queue.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a summarized queue")]
    public class QueueSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents queue")]
    public class Queue
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents queue creation data")]
    [TrackModifiedProperties(true)]
    public class QueueCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    /// <summary>
    /// The update payload repeats the creation payload's single optional Description.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents queue updatable data")]
    [TrackModifiedProperties(true)]
    public class QueueData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
