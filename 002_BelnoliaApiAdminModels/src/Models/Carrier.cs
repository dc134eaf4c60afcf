/*
 * Declares the carrier contracts: an empty Summary subclass, a read model with required Id and
 * Description, and creation and update payloads with one optional Description each.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// This is the type the ResourceCarrier link embeds to refer to a carrier.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a summarized carrier")]
    public class CarrierSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents carrier")]
    public class Carrier
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    /// <summary>
    /// TrackModifiedProperties(true) appears on both payload types but on neither read model.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents carrier creation data")]
    [TrackModifiedProperties(true)]
    public class CarrierCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents carrier updatable data")]
    [TrackModifiedProperties(true)]
    public class CarrierData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
