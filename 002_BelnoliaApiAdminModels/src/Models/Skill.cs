/*
 * Declares the data contracts for skills: a summary form, the full skill with required Id and
 * Description, and the creation and update payloads, where Description may be left out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized skill")]
    public class SkillSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents skill")]
    public class Skill
    {
        /// <summary>
        /// IsRequired makes deserialization fail when Id is missing. Order 0 writes it before
        /// Description.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents skill creation data")]
    [TrackModifiedProperties(true)]
    public class SkillCreationData
    {
        /// <summary>
        /// Optional, so a new skill may be sent without a description.
        /// </summary>
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents skill updatable data")]
    [TrackModifiedProperties(true)]
    public class SkillData
    {
        /// <summary>
        /// Optional here as well, so an update may carry no Description at all.
        /// </summary>
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
