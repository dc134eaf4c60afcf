using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Marks a request body whose deserialisation records which properties the caller set
    /// (read back with Belnolia.Api.Admin.ApiHelper.GetModifiedProperties), so that an update
    /// changes only those.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class TrackModifiedPropertiesAttribute : Attribute
    {
        public TrackModifiedPropertiesAttribute(bool track)
        {
            Track = track;
        }

        public bool Track { get; private set; }
    }

    /// <summary>
    /// Refers to another admin object by its id or by its address.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Refers to an object by identifier or address")]
    public struct Identifier
    {
        [DataMember(Order = 0, IsRequired = false)]
        [Description("The object's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        [Description("The object's address")]
        public Uri Uri { get; set; }
    }

    /// <summary>
    /// Base of every summary: the object's identifier and address.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents an object summary")]
    public class Summary
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("The object's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = false)]
        [Description("The object's address")]
        public Uri Uri { get; set; }
    }

    /// <summary>
    /// State of an admin object.
    /// </summary>
    [DataContract]
    public enum AdminObjectState
    {
        [EnumMember] Unknown,
        [EnumMember] Active,
        [EnumMember] Disabled,
        [EnumMember] Deleted
    }

    [DataContract]
    public enum DialingMode
    {
        [EnumMember] Unknown,
        [EnumMember] Preview,
        [EnumMember] Progressive,
        [EnumMember] Predictive
    }

    [DataContract]
    public enum OutboundAbandonRateMode
    {
        [EnumMember] Unknown,
        [EnumMember] Calls,
        [EnumMember] Contacts
    }

    [Serializable]
    [DataContract]
    public class QualificationActionSettings
    {
    }

    [Serializable]
    [DataContract]
    public class AddressBookSettings
    {
    }

    [Serializable]
    [DataContract]
    public class PostWrapupSettings
    {
    }

    [Serializable]
    [DataContract]
    public class RecordingPersistenceSettings
    {
    }

    [Serializable]
    [DataContract]
    public class WorkflowSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    public class DynamicParameterDefinition
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }
    }
}
