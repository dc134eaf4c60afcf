/*
 * Declares the agent contracts: a summary type, a read model that links the agent to a user
 * through a UserSummary, and creation and update payloads in which the user is given as an
 * Identifier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized agent")]
    public class AgentSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents agent")]
    public class Agent
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Only the user's summary is embedded here, not a full user model.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public UserSummary User { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents agent creation data")]
    [TrackModifiedProperties(true)]
    public class AgentCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        /// <summary>
        /// Typed as Identifier, whereas AgentData types the same member as Identifier?; in both
        /// payloads the member is optional in the contract.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        public Identifier User { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents agent updatable data")]
    [TrackModifiedProperties(true)]
    public class AgentData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        public Identifier? User { get; set; }
    }
}
