/*
 * Declares the location contracts: an empty Summary subclass, a read model with required Id and
 * Description, and creation and update payloads with a single optional Description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized location")]
    public class LocationSummary : Summary
    {
    }

    /// <summary>
    /// Read model only; Id appears in neither payload, which carry just Description.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents location")]
    public class Location
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    /// <summary>
    /// The creation payload can omit Description entirely, since the member is not required.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents location creation data")]
    [TrackModifiedProperties(true)]
    public class LocationCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents location updatable data")]
    [TrackModifiedProperties(true)]
    public class LocationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
