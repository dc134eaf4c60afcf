/*
 * Declares link contracts that relate two resources, most of them written in both directions, such
 * as AgentSkill and SkillAgent. A link read model holds a single required member, the summary of
 * the resource on the other side, while the resource it is read from does not appear in the model.
 * Every link has an empty Summary subclass, and the earlier ones also have a payload type with no
 * members, marked TrackModifiedProperties(true). The queue and team links add an empty creation
 * payload as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized agent skill")]
    public class AgentSkillSummary : Summary
    {
    }

    /// <summary>
    /// Holds only the skill; the agent side does not appear in this model.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link agent skill")]
    public class AgentSkill
    {
        /// <summary>
        /// IsRequired = true, so a link read model without its Skill element fails to deserialize.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public SkillSummary Skill { get; set; }
    }

    /// <summary>
    /// Declares no data members, so it serializes with no content of its own.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link agent skill updatable data")]
    [TrackModifiedProperties(true)]
    public class AgentSkillData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized skill agent")]
    public class SkillAgentSummary : Summary
    {
    }

    /// <summary>
    /// Mirror of AgentSkill: from the skill's side, the link holds only the agent summary.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link skill agent")]
    public class SkillAgent
    {
        /// <summary>
        /// Required, as in every link read model here, and at Order 0 since it is the only member.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public AgentSummary Agent { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link skill agent updatable data")]
    [TrackModifiedProperties(true)]
    public class SkillAgentData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized agent language")]
    public class AgentLanguageSummary : Summary
    {
    }

    /// <summary>
    /// Agent-to-language link holding only the LanguageSummary; LanguageAgent is its mirror.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link agent language")]
    public class AgentLanguage
    {
        [DataMember(Order = 0, IsRequired = true)]
        public LanguageSummary Language { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link agent language updatable data")]
    [TrackModifiedProperties(true)]
    public class AgentLanguageData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized language agent")]
    public class LanguageAgentSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link language agent")]
    public class LanguageAgent
    {
        [DataMember(Order = 0, IsRequired = true)]
        public AgentSummary Agent { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link language agent updatable data")]
    [TrackModifiedProperties(true)]
    public class LanguageAgentData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized agent team")]
    public class AgentTeamSummary : Summary
    {
    }

    /// <summary>
    /// Agent-to-team link; TeamAgent holds the reverse, an AgentSummary.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link agent team")]
    public class AgentTeam
    {
        [DataMember(Order = 0, IsRequired = true)]
        public TeamSummary Team { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link agent team updatable data")]
    [TrackModifiedProperties(true)]
    public class AgentTeamData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized team agent")]
    public class TeamAgentSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link team agent")]
    public class TeamAgent
    {
        [DataMember(Order = 0, IsRequired = true)]
        public AgentSummary Agent { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link team agent updatable data")]
    [TrackModifiedProperties(true)]
    public class TeamAgentData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized queue team")]
    public class QueueTeamSummary : Summary
    {
    }

    /// <summary>
    /// Queue-to-team link. Unlike the agent links, this pair and TeamQueue come with both an empty
    /// update payload and an empty creation payload.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link queue team")]
    public class QueueTeam
    {
        [DataMember(Order = 0, IsRequired = true)]
        public TeamSummary Team { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link queue team updatable data")]
    [TrackModifiedProperties(true)]
    public class QueueTeamData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link queue team creation data")]
    [TrackModifiedProperties(true)]
    public class QueueTeamCreationData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized team queue")]
    public class TeamQueueSummary : Summary
    {
    }

    /// <summary>
    /// Reverse of QueueTeam, holding the queue as a QueueSummary.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link team queue")]
    public class TeamQueue
    {
        [DataMember(Order = 0, IsRequired = true)]
        public QueueSummary Queue { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link team queue updatable data")]
    [TrackModifiedProperties(true)]
    public class TeamQueueData
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link team queue creation data")]
    [TrackModifiedProperties(true)]
    public class TeamQueueCreationData
    {
    }

    /// <summary>
    /// From here on each link has only a summary type and a read model, with no payload types.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a summarized resource carrier")]
    public class ResourceCarrierSummary : Summary
    {
    }

    /// <summary>
    /// Links a resource to a carrier, holding only the CarrierSummary.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link resource carrier")]
    public class ResourceCarrier
    {
        [DataMember(Order = 0, IsRequired = true)]
        public CarrierSummary Carrier { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized location resource")]
    public class LocationResourceSummary : Summary
    {
    }

    /// <summary>
    /// Links a location to a resource through a ResourceSummary.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link location resource")]
    public class LocationResource
    {
        [DataMember(Order = 0, IsRequired = true)]
        public ResourceSummary Resource { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized user role")]
    public class UserRoleSummary : Summary
    {
    }

    /// <summary>
    /// Links a user to a role through a RoleSummary; RoleUser is the reverse, holding a
    /// UserSummary.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link user role")]
    public class UserRole
    {
        [DataMember(Order = 0, IsRequired = true)]
        public RoleSummary Role { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized role user")]
    public class RoleUserSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents the link role user")]
    public class RoleUser
    {
        [DataMember(Order = 0, IsRequired = true)]
        public UserSummary User { get; set; }
    }
}
