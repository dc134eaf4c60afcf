/*
 * Declares the pause and pause group contracts, where each pause points at a group. The read model
 * embeds the group as a PauseGroupSummary, while the creation and update payloads refer to it by
 * an optional Identifier? instead. Pause groups have a summary type and a read model only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized pause")]
    public class PauseSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents pause")]
    public class Pause
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Required in the read model, so a pause read without its Group element fails to
        /// deserialize.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public PauseGroupSummary Group { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents pause creation data")]
    [TrackModifiedProperties(true)]
    public class PauseCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        /// <summary>
        /// Both payloads type Group as Identifier? and leave it optional, so it can be left null
        /// when creating or updating.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        public Identifier? Group { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents pause updatable data")]
    [TrackModifiedProperties(true)]
    public class PauseData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        public Identifier? Group { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized pause group")]
    public class PauseGroupSummary : Summary
    {
    }

    /// <summary>
    /// Same Id and Description shape as the other read models; PauseGroupSummary is what Pause
    /// embeds.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents pause group")]
    public class PauseGroup
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }
}
