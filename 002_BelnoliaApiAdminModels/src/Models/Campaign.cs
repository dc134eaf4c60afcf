/*
 * Declares the campaign contracts: an empty Summary subclass that activity, campaign field and
 * other models embed to point at a campaign, a read model with required Id and Description, and
 * creation and update payloads carrying only an optional Description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized campaign")]
    public class CampaignSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents campaign")]
    public class Campaign
    {
        /// <summary>
        /// Id belongs to the read model only; neither payload type has one, so it cannot be set
        /// through them.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents campaign creation data")]
    [TrackModifiedProperties(true)]
    public class CampaignCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents campaign updatable data")]
    [TrackModifiedProperties(true)]
    public class CampaignData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
