/*
 * Declares the data contracts for teams: a summary form, the full team with required Id and
 * Description, and the creation and update payloads, in which Description is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized team")]
    public class TeamSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents team")]
    public class Team
    {
        /// <summary>
        /// IsRequired makes deserialization fail when Id is absent. Order 0 writes Id first.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents team creation data")]
    [TrackModifiedProperties(true)]
    public class TeamCreationData
    {
        /// <summary>
        /// Optional, so a team can be created without sending a description.
        /// </summary>
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents team updatable data")]
    [TrackModifiedProperties(true)]
    public class TeamData
    {
        /// <summary>
        /// Optional, so an update payload may omit Description.
        /// </summary>
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
