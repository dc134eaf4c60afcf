/*
 * Declares the resource contracts: an empty Summary subclass, a read model with required Id and
 * Description, and creation and update payloads with a single optional Description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// The LocationResource link embeds this type to refer to a resource.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a summarized resource")]
    public class ResourceSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents resource")]
    public class Resource
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    /// <summary>
    /// Creation payload; Description is optional, so a payload without it still deserializes.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents resource creation data")]
    [TrackModifiedProperties(true)]
    public class ResourceCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents resource updatable data")]
    [TrackModifiedProperties(true)]
    public class ResourceData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
