/*
 * Declares the qualification contracts: a summary type, and creation and update payloads that each
 * carry an optional Description, a GroupKey string and a Parent given as an Identifier?.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized qualification")]
    public class QualificationSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents qualification creation data")]
    [TrackModifiedProperties(true)]
    public class QualificationCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        public String GroupKey { get; set; }

        /// <summary>
        /// Parent is typed Identifier? and not required, so a payload may leave it out or null.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public Identifier? Parent { get; set; }
    }

    /// <summary>
    /// Same three members in the same order as the creation payload.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents qualification updatable data")]
    [TrackModifiedProperties(true)]
    public class QualificationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        public String GroupKey { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public Identifier? Parent { get; set; }
    }
}
