/*
 * Declares the phone contracts: an empty Summary subclass, a read model whose Id and Description
 * are required on deserialization, and creation and update payloads carrying one optional
 * Description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized phone")]
    public class PhoneSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents phone")]
    public class Phone
    {
        /// <summary>
        /// Order 0 puts Id first on the wire, ahead of Description.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    /// <summary>
    /// Both payloads carry TrackModifiedProperties(true) and share the same single member,
    /// differing only by name.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents phone creation data")]
    [TrackModifiedProperties(true)]
    public class PhoneCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents phone updatable data")]
    [TrackModifiedProperties(true)]
    public class PhoneData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
