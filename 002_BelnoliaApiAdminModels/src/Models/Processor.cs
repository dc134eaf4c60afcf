/*
 * Declares the processor contracts: an empty Summary subclass, a read model with required Id and
 * Description, and creation and update payloads that each carry one optional Description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized processor")]
    public class ProcessorSummary : Summary
    {
    }

    /// <summary>
    /// Id and Description are both IsRequired, so incoming data missing either element throws
    /// during DataContractSerializer deserialization.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents processor")]
    public class Processor
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents processor creation data")]
    [TrackModifiedProperties(true)]
    public class ProcessorCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    /// <summary>
    /// The update payload mirrors the creation payload member for member.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents processor updatable data")]
    [TrackModifiedProperties(true)]
    public class ProcessorData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
