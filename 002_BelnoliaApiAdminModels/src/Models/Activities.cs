/*
 * Declares the data contracts exchanged for inbound and outbound activities: a shared summary
 * type, a read model per direction that refers to its campaign, and separate creation and update
 * payloads. Read models flag every member IsRequired, so DataContractSerializer throws when any of
 * them is absent from incoming data. Every creation and update member is optional, letting a
 * client send only the fields it sets. The Order values fix the sequence of elements on the wire,
 * so existing numbers should stay as they are when members are added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Adds no members of its own; everything it serializes comes from the Summary base.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a summarized activity")]
    public class ActivitySummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents inbound activity")]
    public class InboundActivity
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Holds the owning campaign as a CampaignSummary rather than a full Campaign, so an
        /// activity embeds only the summary shape.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public CampaignSummary Campaign { get; set; }
    }

    /// <summary>
    /// Creation payload whose only member is optional. It carries TrackModifiedProperties(true), as
    /// every creation and update type here does, while the read models do not.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents inbound activity creation data")]
    [TrackModifiedProperties(true)]
    public class InboundActivityCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents inbound activity updatable data")]
    [TrackModifiedProperties(true)]
    public class InboundActivityData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents outbound activity")]
    public class OutboundActivity
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public CampaignSummary Campaign { get; set; }

        /// <summary>
        /// The four settings members from here on use the read-model settings types; the outbound
        /// creation and update payloads use the matching CreationData and Data variants instead.
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        public PreviewSettings Preview { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        public CallbackSettings Callback { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        public AnsweringMachineDetectionSettings AnsweringMachineDetection { get; set; }

        [DataMember(Order = 6, IsRequired = true)]
        public DialSettings Dial { get; set; }
    }

    /// <summary>
    /// Unlike OutboundActivity it has no Dial and no Campaign member, so neither can be supplied
    /// through this payload.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents outbound activity creation data")]
    [TrackModifiedProperties(true)]
    public class OutboundActivityCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        public PreviewSettingsCreationData Preview { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public CallbackSettingsCreationData Callback { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        public AnsweringMachineDetectionSettingsCreationData AnsweringMachineDetection { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents outbound activity updatable data")]
    [TrackModifiedProperties(true)]
    public class OutboundActivityData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        public PreviewSettingsData Preview { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public CallbackSettingsData Callback { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        public AnsweringMachineDetectionSettingsData AnsweringMachineDetection { get; set; }
    }
}
