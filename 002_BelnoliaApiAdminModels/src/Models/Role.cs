/*
 * Declares the data contracts for roles: a summary form, the full role, and the payloads that
 * create or change one. The full role requires both members, while the creation and update
 * payloads leave Description optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized role")]
    public class RoleSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents role")]
    public class Role
    {
        /// <summary>
        /// IsRequired makes a data contract deserializer reject input that lacks Id. Order puts Id
        /// before Description when the role is written.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents role creation data")]
    [TrackModifiedProperties(true)]
    public class RoleCreationData
    {
        /// <summary>
        /// Optional, so a creation payload may leave Description out altogether.
        /// </summary>
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents role updatable data")]
    [TrackModifiedProperties(true)]
    public class RoleData
    {
        /// <summary>
        /// Also optional, so an update may omit Description.
        /// </summary>
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
