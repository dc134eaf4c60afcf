/*
 * Declares the user contracts. A full user carries its profile as a Summary, whereas the creation
 * and update payloads refer to a profile by an Identifier. Every payload member is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized user")]
    public class UserSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents user")]
    public class User
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Required, and typed as the Summary base class rather than one of its summary subclasses.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public Summary Profile { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents user creation data")]
    [TrackModifiedProperties(true)]
    public class UserCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        /// <summary>
        /// Nullable and optional, so a user can be created without naming a profile.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        public Identifier? Profile { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents user updatable data")]
    [TrackModifiedProperties(true)]
    public class UserData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        /// <summary>
        /// Nullable and optional, so an update may leave the profile out.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        public Identifier? Profile { get; set; }
    }
}
