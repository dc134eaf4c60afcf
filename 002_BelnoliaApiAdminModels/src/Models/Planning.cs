/*
 * Declares the planning contracts: an empty Summary subclass, a read model with required Id and
 * Description, and creation and update payloads whose Description is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// PlanningTimeSpan and PlanningSpecialDay embed this type to point at their planning.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a summarized planning")]
    public class PlanningSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents planning")]
    public class Planning
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents planning creation data")]
    [TrackModifiedProperties(true)]
    public class PlanningCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    /// <summary>
    /// Update payload; like the creation payload it holds only Description.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents planning updatable data")]
    [TrackModifiedProperties(true)]
    public class PlanningData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
