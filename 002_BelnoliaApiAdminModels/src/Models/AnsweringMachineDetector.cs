/*
 * Declares the answering machine detector contracts in the same four-part shape as the other
 * resources: an empty Summary subclass, a read model with required Id and Description, and
 * creation and update payloads whose Description is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized answering machine detector")]
    public class AnsweringMachineDetectorSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents answering machine detector")]
    public class AnsweringMachineDetector
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    /// <summary>
    /// IsRequired = false means DataContractSerializer accepts incoming data without a Description
    /// element and leaves the property at its default of null.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents answering machine detector creation data")]
    [TrackModifiedProperties(true)]
    public class AnsweringMachineDetectorCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents answering machine detector updatable data")]
    [TrackModifiedProperties(true)]
    public class AnsweringMachineDetectorData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
