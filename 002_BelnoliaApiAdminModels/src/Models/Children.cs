/*
 * Declares contracts for four child resources, each tied to a parent: planning time spans and
 * planning special days under a planning, address book entries under an address book, and campaign
 * fields under a campaign. Each follows one pattern: an empty Summary subclass, a read model whose
 * required members include the parent as a summary, and creation and update payloads that carry
 * only an optional Description. The parent never appears in the payloads, so it is not settable
 * through them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Empty subclass; every serialized member comes from Summary.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a summarized planning time span")]
    public class PlanningTimeSpanSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents planning time span")]
    public class PlanningTimeSpan
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Required on deserialization like Id and Description; the parent is embedded as a
        /// PlanningSummary, not a full Planning.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public PlanningSummary Planning { get; set; }
    }

    /// <summary>
    /// Both payloads for this type hold just an optional Description, the same shape as the
    /// payloads of the other children in this file.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents planning time span creation data")]
    [TrackModifiedProperties(true)]
    public class PlanningTimeSpanCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents planning time span updatable data")]
    [TrackModifiedProperties(true)]
    public class PlanningTimeSpanData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized planning special day")]
    public class PlanningSpecialDaySummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents planning special day")]
    public class PlanningSpecialDay
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Same parent member as PlanningTimeSpan: special days and time spans both point at a
        /// PlanningSummary.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public PlanningSummary Planning { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents planning special day creation data")]
    [TrackModifiedProperties(true)]
    public class PlanningSpecialDayCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents planning special day updatable data")]
    [TrackModifiedProperties(true)]
    public class PlanningSpecialDayData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized address book entry")]
    public class AddressBookEntrySummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents address book entry")]
    public class AddressBookEntry
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// The owning address book is embedded as an AddressBookSummary; Order 2 places it after Id
        /// and Description on the wire.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public AddressBookSummary AddressBook { get; set; }
    }

    /// <summary>
    /// Has no AddressBook member, so the payload itself names no parent address book.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents address book entry creation data")]
    [TrackModifiedProperties(true)]
    public class AddressBookEntryCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents address book entry updatable data")]
    [TrackModifiedProperties(true)]
    public class AddressBookEntryData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents a summarized campaign field")]
    public class CampaignFieldSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents campaign field")]
    public class CampaignField
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Points back to its campaign through CampaignSummary, the same type InboundActivity and
        /// OutboundActivity use.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public CampaignSummary Campaign { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents campaign field creation data")]
    [TrackModifiedProperties(true)]
    public class CampaignFieldCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    /// <summary>
    /// Update payload; its Description is optional, so the serializer leaves it null when the
    /// element is absent.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents campaign field updatable data")]
    [TrackModifiedProperties(true)]
    public class CampaignFieldData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
