using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Resources;

namespace Belnolia.Api.Admin.Models
{
    #region Qualifications

    /// <summary>
    /// Represents a qualification
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a qualification")]
    public class Qualification
    {
        #region Properties

        /// <summary>
        /// Indicates the qualification's identifier
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        [Description("The qualification's identifier")]
        public String Id { get; set; }

        /// <summary>
        /// Indicates the qualification's state
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The qualification's state")]
        public AdminObjectState State { get; set; }

        /// <summary>
        /// Indicates the qualification's timestamp
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("The qualification's timestamp")]
        public Byte[] TimeStamp { get; set; }

        /// <summary>
        /// Indicates the qualification's description
        /// </summary>
        [DataMember(Order = 12, IsRequired = true)]
        [Description("Qualification's description")]
        public String Description { get; set; }

        /// <summary>
        /// Indicates the qualification's administration group
        /// </summary>
        [DataMember(Order = 13, IsRequired = true)]
        [Description("Qualification's administration group")]
        public String GroupKey { get; set; }

        /// <summary>
        /// Indicates the qualification's custom value
        /// </summary>
        [DataMember(Order = 14, IsRequired = true)]
        [Description("Qualification's custom value")]
        public String CustomValue { get; set; }

        /// <summary>
        /// Indicates if the qualification is argued
        /// </summary>
        [DataMember(Order = 15, IsRequired = true)]
        [Description("Specify if the qualification is argued")]
        public Boolean Argued { get; set; }

        /// <summary>
        /// Indicates if the qualification is positive
        /// </summary>
        [DataMember(Order = 16, IsRequired = true)]
        [Description("Specify if the qualification is positive")]
        public Boolean Positive { get; set; }

        /// <summary>
        /// Indicates if the positive value can be updated
        /// </summary>
        [DataMember(Order = 17, IsRequired = true)]
        [Description("Specify if the positive value can be updated")]
        public Boolean PositiveUpdatable { get; set; }

        /// <summary>
        /// Indicates the display order
        /// </summary>
        [DataMember(Order = 18, IsRequired = true)]
        [Description("Qualification's display order")]
        public Int32 DisplayOrder { get; set; }

        /// <summary>
        /// Indicates the action to take when the qualification is chosen
        /// </summary>
        [DataMember(Order = 19, IsRequired = true)]
        [Description("Action when the qualification is chosen")]
        public QualificationActionSettings ActionSettings { get; set; }

        /// <summary>
        /// Indicates if the related contact is exportable 
        /// </summary>
        [DataMember(Order = 20, IsRequired = true)]
        [Description("Specify if related contact is exportable")]
        public Boolean Exportable { get; set; }

        /// <summary>
        /// Indicates if the contact is to be dropped
        /// </summary>
        [DataMember(Order = 21, IsRequired = true)]
        [Description("Specify if contact should be dropped")]
        public Boolean HangupCall { get; set; }

        /// <summary>
        /// Indicates if the maximum number of dial attempts should be ignored on the contact
        /// </summary>
        [DataMember(Order = 22, IsRequired = true)]
        [Description("Specify if maximumn number of dial attempts should be ignored")]
        public Boolean IgnoreMaximumDialAttempts { get; set; }

        /// <summary>
        /// Indicates the management workflow
        /// </summary>
        [DataMember(Order = 23, IsRequired = true)]
        [Description("Qualification's workflow")]
        public WorkflowSummary Workflow { get; set; }

        /// <summary>
        /// Indicates the address book settings
        /// </summary>
        [DataMember(Order = 24, IsRequired = true)]
        [Description("Qualification's address book settings")]
        public AddressBookSettings AddressBookSettings { get; set; }

        /// <summary>
        /// Indicates the post wrapup settings
        /// </summary>
        [DataMember(Order = 25, IsRequired = true)]
        [Description("Qualification's post wrapup settings")]
        public PostWrapupSettings PostWrapupSettings { get; set; }

        /// <summary>
        /// Indicates the recording persistence settings
        /// </summary>
        [DataMember(Order = 26, IsRequired = true)]
        [Description("Qualification's persistence settings")]
        public RecordingPersistenceSettings RecordingPersistenceSettings { get; set; }

        /// <summary>
        /// Indicates the parent qualification
        /// </summary>
        [DataMember(Order = 27, IsRequired = true)]
        [Description("Qualification's parent")]
        public QualificationSummary Parent { get; set; }

        /// <summary>
        /// Indicates the qualification's external data
        /// </summary>
        [DataMember(Order = 28, IsRequired = true)]
        [Description("Qualification's external data")]
        public Object ExternalData { get; set; }

        /// <summary>
        /// Indicates the qualification's children
        /// </summary>
        [DataMember(Order = 29, IsRequired = false, EmitDefaultValue = false)]
        [Description("Qualification's children")]
        public IEnumerable<Qualification> Children { get; set; }

        /// <summary>
        /// Indicates the qualification's creator
        /// </summary>
        [DataMember(Order = 200, IsRequired = true)]
        [Description("The qualification's creator")]
        public UserSummary CreatedBy { get; set; }

        /// <summary>
        /// Indicates the qualification's creation time
        /// </summary>
        [DataMember(Order = 201, IsRequired = true)]
        [Description("The qualification's creation time")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Indicates the qualification's last modificator
        /// </summary>
        [DataMember(Order = 202, IsRequired = true)]
        [Description("The qualification's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        /// <summary>
        /// Indicates the qualification's last modification time
        /// </summary>
        [DataMember(Order = 203, IsRequired = true)]
        [Description("The qualification's last modification time")]
        public DateTime Modified { get; set; }
        #endregion Properties
    }
    #endregion Qualifications

    #region Prompts
    /// <summary>
    /// Represents a summarized prompt
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a prompt summary")]
    public class PromptSummary : Summary
    {
    }


    /// <summary>
    /// Represents updatable prompt data
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents prompt data's updatable data")]
    [TrackModifiedProperties(true)]
    public class PromptData
    {
        #region Properties

        /// <summary>
        /// Indicates the prompt's description
        /// </summary>
        [DataMember(Order = 12, IsRequired = false)]
        [Description("Prompt's description")]
        public String Description { get; set; }

        /// <summary>
        /// Indicates the prompt's administration group
        /// </summary>
        [DataMember(Order = 13, IsRequired = false)]
        [Description("Prompt's administration group")]
        public String GroupKey { get; set; }

        /// <summary>
        /// Indicates the prompt's short code
        /// </summary>
        [DataMember(Order = 14, IsRequired = false)]
        [Description("Prompt's short code")]
        public String ShortCode { get; set; }

        /// <summary>
        /// Indicates the prompt's media path
        /// </summary>
        [DataMember(Order = 15, IsRequired = false)]
        [Description("Prompt's media path")]
        public String MediaPath { get; set; }

        /// <summary>
        /// Indicates the prompt's language
        /// </summary>
        [DataMember(Order = 16, IsRequired = false)]
        [Description("Prompt's language")]
        public Identifier? Language { get; set; }

        /// <summary>
        /// The prompt's generic text content
        /// </summary>
        [DataMember(Order = 17, IsRequired = false)]
        [Description("Prompt's generic text content")]
        public String GenericTextContent { get; set; }

        /// <summary>
        /// The prompt's asynchronous text content
        /// </summary>
        [DataMember(Order = 18, IsRequired = false)]
        [Description("Prompt's asynchronous text content")]
        public String AsynchronousTextContent { get; set; }

        /// <summary>
        /// The prompt's synchronous text content
        /// </summary>
        [DataMember(Order = 19, IsRequired = false)]
        [Description("Prompt's synchronous text content")]
        public String SynchronousTextContent { get; set; }

        /// <summary>
        /// Indicates the parent prompt
        /// </summary>
        [DataMember(Order = 20, IsRequired = false)]
        [Description("Prompt's parent")]
        public Identifier? Parent { get; set; }

        /// <summary>
        /// Indicates the prompt's external data
        /// </summary>
        [DataMember(Order = 17, IsRequired = false)]
        [Description("Prompt's external data")]
        public Object ExternalData { get; set; }
        #endregion Properties
    }

    /// <summary>
    /// Creation form of a prompt: only Description is required (IsRequired = true); every other
    /// member is optional and nullable where it is a value type, so an omitted Language or Parent
    /// stays null rather than taking a default identifier. TrackModifiedProperties marks the class
    /// for tracking which members the caller actually set. ExternalData is declared with Order =
    /// 17, the same order as GenericTextContent; DataContractSerializer breaks such ties
    /// alphabetically by member name, so ExternalData is written before GenericTextContent, and any
    /// client that relies on a strict element sequence has to follow that order. Language and
    /// Parent are plain identifiers here, while the read form Prompt returns them as
    /// LanguageSummary and PromptSummary, so values read back cannot be posted as they are and must
    /// be reduced to identifiers first.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents prompt's creation data")]
    [TrackModifiedProperties(true)]
    public class PromptCreationData
    {
        #region Properties

        /// <summary>
        /// Indicates the prompt's description
        /// </summary>
        [DataMember(Order = 12, IsRequired = true)]
        [Description("Prompt's description")]
        public String Description { get; set; }

        /// <summary>
        /// Indicates the prompt's administration group
        /// </summary>
        [DataMember(Order = 13, IsRequired = false)]
        [Description("Prompt's administration group")]
        public String GroupKey { get; set; }

        /// <summary>
        /// Indicates the prompt's short code
        /// </summary>
        [DataMember(Order = 14, IsRequired = false)]
        [Description("Prompt's short code")]
        public String ShortCode { get; set; }

        /// <summary>
        /// Indicates the prompt's media path
        /// </summary>
        [DataMember(Order = 15, IsRequired = false)]
        [Description("Prompt's media path")]
        public String MediaPath { get; set; }

        /// <summary>
        /// Indicates the prompt's language
        /// </summary>
        [DataMember(Order = 16, IsRequired = false)]
        [Description("Prompt's language")]
        public Identifier? Language { get; set; }

        /// <summary>
        /// The prompt's generic text content
        /// </summary>
        [DataMember(Order = 17, IsRequired = false)]
        [Description("Prompt's generic text content")]
        public String GenericTextContent { get; set; }

        /// <summary>
        /// The prompt's asynchronous text content
        /// </summary>
        [DataMember(Order = 18, IsRequired = false)]
        [Description("Prompt's asynchronous text content")]
        public String AsynchronousTextContent { get; set; }

        /// <summary>
        /// The prompt's synchronous text content
        /// </summary>
        [DataMember(Order = 19, IsRequired = false)]
        [Description("Prompt's synchronous text content")]
        public String SynchronousTextContent { get; set; }

        /// <summary>
        /// Indicates the parent prompt
        /// </summary>
        [DataMember(Order = 20, IsRequired = false)]
        [Description("Prompt's parent")]
        public Identifier? Parent { get; set; }

        /// <summary>
        /// Indicates the prompt's external data
        /// </summary>
        [DataMember(Order = 17, IsRequired = false)]
        [Description("Prompt's external data")]
        public Object ExternalData { get; set; }
        #endregion Properties
    }

    /// <summary>
    /// Represents a prompt
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents a prompt")]
    public class Prompt
    {
        #region Properties

        /// <summary>
        /// Indicates the prompt's identifier
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        [Description("The prompt's identifier")]
        public String Id { get; set; }

        /// <summary>
        /// Indicates the prompt's state
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The prompt's state")]
        public AdminObjectState State { get; set; }

        /// <summary>
        /// Indicates the prompt's timestamp
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("The prompt's timestamp")]
        public Byte[] TimeStamp { get; set; }

        /// <summary>
        /// Indicates the prompt's description
        /// </summary>
        [DataMember(Order = 12, IsRequired = true)]
        [Description("Prompt's description")]
        public String Description { get; set; }

        /// <summary>
        /// Indicates the prompt's administration group
        /// </summary>
        [DataMember(Order = 13, IsRequired = true)]
        [Description("Prompt's administration group")]
        public String GroupKey { get; set; }

        /// <summary>
        /// Indicates the prompt's short code
        /// </summary>
        [DataMember(Order = 14, IsRequired = true)]
        [Description("Prompt's short code")]
        public String ShortCode { get; set; }

        /// <summary>
        /// Indicates the prompt's media path
        /// </summary>
        [DataMember(Order = 15, IsRequired = true)]
        [Description("Prompt's media path")]
        public String MediaPath { get; set; }

        /// <summary>
        /// Indicates the prompt's language
        /// </summary>
        [DataMember(Order = 16, IsRequired = true)]
        [Description("Prompt's language")]
        public LanguageSummary Language { get; set; }

        /// <summary>
        /// The prompt's generic text content
        /// </summary>
        [DataMember(Order = 17, IsRequired = true)]
        [Description("Prompt's generic text content")]
        public String GenericTextContent { get; set; }

        /// <summary>
        /// The prompt's asynchronous text content
        /// </summary>
        [DataMember(Order = 18, IsRequired = true)]
        [Description("Prompt's asynchronous text content")]
        public String AsynchronousTextContent { get; set; }

        /// <summary>
        /// The prompt's synchronous text content
        /// </summary>
        [DataMember(Order = 19, IsRequired = true)]
        [Description("Prompt's synchronous text content")]
        public String SynchronousTextContent { get; set; }

        /// <summary>
        /// Indicates the parent prompt
        /// </summary>
        [DataMember(Order = 20, IsRequired = true)]
        [Description("Prompt's parent")]
        public PromptSummary Parent { get; set; }

        /// <summary>
        /// Indicates the prompt's external data
        /// </summary>
        [DataMember(Order = 21, IsRequired = true)]
        [Description("Prompt's external data")]
        public Object ExternalData { get; set; }

        /// <summary>
        /// Indicates the prompt's creator
        /// </summary>
        [DataMember(Order = 200, IsRequired = true)]
        [Description("The prompt's creator")]
        public UserSummary CreatedBy { get; set; }

        /// <summary>
        /// Indicates the prompt's creation time
        /// </summary>
        [DataMember(Order = 201, IsRequired = true)]
        [Description("The prompt's creation time")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Indicates the prompt's last modificator
        /// </summary>
        [DataMember(Order = 202, IsRequired = true)]
        [Description("The prompt's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        /// <summary>
        /// Indicates the prompt's last modification time
        /// </summary>
        [DataMember(Order = 203, IsRequired = true)]
        [Description("The prompt's last modification time")]
        public DateTime Modified { get; set; }
        #endregion Properties
    }
    #endregion Prompts

    #region Resources

    /// <summary>
    /// Represents a summarized carrier resource
    /// </summary>
    [Serializable]
    [DataContract]
    public class CarrierResourceSummary : Summary
    {
    }


    /// <summary>
    /// Represents the link between a carrier and a resource
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the link between a resource and a carrier")]
    public class CarrierResource
    {
        #region Properties

        /// <summary>
        /// Indicates the related resource
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The related resource")]
        public ResourceSummary Resource { get; set; }

        /// <summary>
        /// Indicates the resource carrier's state
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("The resource carrier's state")]
        public AdminObjectState State { get; set; }

        /// <summary>
        /// Indicates the resource carrier's timestamp
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)]
        [Description("The resource carrier's timestamp")]
        public Byte[] TimeStamp { get; set; }

        /// <summary>
        /// Indicates the resource carrier's creator
        /// </summary>
        [DataMember(Order = 200, IsRequired = true)]
        [Description("The resource carrier's creator")]
        public UserSummary CreatedBy { get; set; }

        /// <summary>
        /// Indicates the resource carrier's creation time
        /// </summary>
        [DataMember(Order = 201, IsRequired = true)]
        [Description("The resource carrier's creation time")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Indicates the resource carrier's last modificator
        /// </summary>
        [DataMember(Order = 202, IsRequired = true)]
        [Description("The resource carrier's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        /// <summary>
        /// Indicates the resource carrier's last modification time
        /// </summary>
        [DataMember(Order = 203, IsRequired = true)]
        [Description("The resource carrier's last modification time")]
        public DateTime Modified { get; set; }
        #endregion Properties
    }
    #endregion Resources

    #region Transport costs

    /// <summary>
    /// Represents a transport cost summary
    /// </summary>
    [Serializable]
    [DataContract]
    public class TransportCostSummary : Summary
    {
    }
    /// <summary>
    /// Represents updatable transport costs properties
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the transport costs between two locations")]
    [TrackModifiedProperties(true)]
    public class TransportCostData
    {
        #region Properties

        /// <summary>
        /// The transport cost from the related location
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Source cost")]
        public float? SourceCost { get; set; }

        /// <summary>
        /// The transport cost to the related location
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        [Description("Destination cost")]
        public float? DestinationCost { get; set; }
        #endregion Properties
    }
    /// <summary>
    /// Represents the transport costs between two locations
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents the transport costs between two locations")]
    public class TransportCost
    {
        #region Properties

        /// <summary>
        /// Indicates the related location
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The related location")]
        public LocationSummary Location { get; set; }

        /// <summary>
        /// Indicates the transport cost's state
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("The transport cost state")]
        public AdminObjectState State { get; set; }

        /// <summary>
        /// Indicates the transport cost from the related location
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        [Description("The transport cost from the related location")]
        public Single SourceCost { get; set; }

        /// <summary>
        /// Indicates the transport cost to the related location
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)]
        [Description("The transport cost to the related location")]
        public Single DestinationCost { get; set; }

        /// <summary>
        /// Indicates the transport cost's timestamp
        /// </summary>
        [DataMember(Order = 5, IsRequired = true)]
        [Description("The transport cost timestamp")]
        public Byte[] TimeStamp { get; set; }

        /// <summary>
        /// Indicates the transport cost's creator
        /// </summary>
        [DataMember(Order = 200, IsRequired = true)]
        [Description("The transport cost creator")]
        public UserSummary CreatedBy { get; set; }

        /// <summary>
        /// Indicates the transport cost's creation time
        /// </summary>
        [DataMember(Order = 201, IsRequired = true)]
        [Description("The transport cost creation time")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Indicates the transport cost's last modificator
        /// </summary>
        [DataMember(Order = 202, IsRequired = true)]
        [Description("The transport cost last modificator")]
        public UserSummary ModifiedBy { get; set; }

        /// <summary>
        /// Indicates the transport cost's last modification time
        /// </summary>
        [DataMember(Order = 203, IsRequired = true)]
        [Description("The transport cost last modification time")]
        public DateTime Modified { get; set; }
        #endregion Properties
    }
    #endregion Transport costs

    #region Dialing settings

    /// <summary>
    /// Represents prewview diling mode settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents preview dialing mode settings")]
    public class PreviewSettings
    {
        #region Properties

        /// <summary>
        /// Indicates the auto dial delay
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Auto dial delay")]
        public Int32 AutoDialDelay { get; set; }

        /// <summary>
        /// Indicates if the auto dial delay can be extended
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("Indicates if auto dial delay can be extended")]
        public Boolean AutoDialDelayExtendable { get; set; }

        /// <summary>
        /// Indicates if the destination is restricted to record entries
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        [Description("Indicates if detsination is restricted to record entries")]
        public Boolean DestinationRestrictedToList { get; set; }
        #endregion Properties
    }
    /// <summary>
    /// Represents prewview diling mode settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents preview dialing mode settings")]
    [TrackModifiedProperties(true)]
    public class PreviewSettingsCreationData
    {
        #region Properties

        /// <summary>
        /// Indicates the auto dial delay
        /// </summary>
        [DataMember(Order = 1, IsRequired = false, EmitDefaultValue = true)]
        [Description("Auto dial delay")]
        [DefaultValue(-1)]
        public Int32? AutoDialDelay { get; set; }

        /// <summary>
        /// Indicates if the auto dial delay can be extended
        /// </summary>
        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = true)]
        [Description("Indicates if auto dial delay can be extended")]
        [DefaultValue(false)]
        public Boolean? AutoDialDelayExtendable { get; set; }

        /// <summary>
        /// Indicates if the destination is restricted to record entries
        /// </summary>
        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(false)]
        [Description("Indicates if detsination is restricted to record entries")]
        public Boolean? DestinationRestrictedToList { get; set; }
        #endregion Properties
    }
    /// <summary>
    /// Represents prewview diling mode settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents preview dialing mode settings")]
    [TrackModifiedProperties(true)]
    public class PreviewSettingsData
    {
        #region Properties

        /// <summary>
        /// Indiceates the auto dial delay
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Auto dial delay")]
        public Int32? AutoDialDelay { get; set; }

        /// <summary>
        /// Indicates if the auto dial delay can be extended
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        [Description("Indicates if auto dial delay can be extended")]
        public Boolean? AutoDialDelayExtendable { get; set; }

        /// <summary>
        /// Indicates if the destination is restricted to record entries
        /// </summary>
        [DataMember(Order = 3, IsRequired = false)]
        [Description("Indicates if detsination is restricted to record entries")]
        public Boolean? DestinationRestrictedToList { get; set; }
        #endregion Properties
    }

    /// <summary>
    /// Represents callback settings settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents callback settings settings")]
    public class CallbackSettings
    {
        #region Properties

        /// <summary>
        /// Indicates if targeted callbacks are always generated, even when the activity is paused
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Indicates if targeted callbacks are always generated, even when the activity is paused")]
        public Boolean TargetedCallbackNeverPaused { get; set; }

        /// <summary>
        /// Indicates if targeted callbacks verify the team memberships before being generated
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("Indicates if targeted callbacks verify the team meberships before being generated")]
        public Boolean TargetedCallbacksRequireTeamMembership { get; set; }

        /// <summary>
        /// Specifies if callbacks are enqueued
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        [Description("Specifies if callbacks are enqueued")]
        public Boolean EnqueueCallbacks { get; set; }
        #endregion Properties
    }
    /// <summary>
    /// Represents callback settings settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents callback settings settings")]
    [TrackModifiedProperties(true)]
    public class CallbackSettingsCreationData
    {
        #region Properties

        /// <summary>
        /// Indicates if targeted callbacks are always generated, even when the activity is paused
        /// </summary>
        [DataMember(Order = 1, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(true)]
        [Description("Indicates if targeted callbacks are always generated, even when the activity is paused")]
        public Boolean? TargetedCallbackNeverPaused { get; set; }

        /// <summary>
        /// Indicates if targeted callbacks verify the team memberships before being generated
        /// </summary>
        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(true)]
        [Description("Indicates if targeted callbacks verify the team meberships before being generated")]
        public Boolean? TargetedCallbacksRequireTeamMembership { get; set; }

        /// <summary>
        /// Specifies if callbacks are enqueued
        /// </summary>
        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(false)]
        [Description("Specifies if callbacks are enqueued")]
        public Boolean? EnqueueCallbacks { get; set; }
        #endregion Properties
    }

    /// <summary>
    /// Represents callback settings settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents callback settings settings")]
    [TrackModifiedProperties(true)]
    public class CallbackSettingsData
    {
        #region Properties

        /// <summary>
        /// Indicates if targeted callbacks are always generated, even when the activity is paused
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Indicates if targeted callbacks are always generated, even when the activity is paused")]
        public Boolean? TargetedCallbackNeverPaused { get; set; }

        /// <summary>
        /// Indicates if targeted callbacks verify the team memberships before being generated
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        [Description("Indicates if targeted callbacks verify the team meberships before being generated")]
        public Boolean? TargetedCallbacksRequireTeamMembership { get; set; }

        /// <summary>
        /// Specifies if callbacks are enqueued
        /// </summary>
        [DataMember(Order = 3, IsRequired = false)]
        [Description("Specifies if callbacks are enqueued")]
        public Boolean? EnqueueCallbacks { get; set; }
        #endregion Properties
    }

    /// <summary>
    /// Represents Answering machine detection settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents answering machine detection settings")]
    public class AnsweringMachineDetectionSettings
    {
        #region Properties

        /// <summary>
        /// Indicates the AMD engine
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("AMD engine")]
        public AnsweringMachineDetectorSummary Engine { get; set; }

        /// <summary>
        /// Indicates the AMD prompt
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("AMD prompt")]
        public PromptSummary Prompt { get; set; }

        #endregion Properties
    }
    /// <summary>
    /// Represents Answering machine detection settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents answering machine detection settings")]
    [TrackModifiedProperties(true)]
    public class AnsweringMachineDetectionSettingsCreationData
    {
        #region Properties

        /// <summary>
        /// Indicates the AMD engine
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("AMD engine")]
        public Identifier Engine { get; set; }

        /// <summary>
        /// Indicates the AMD prompt
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        [Description("AMD prompt")]
        public Identifier Prompt { get; set; }

        #endregion Properties
    }

    /// <summary>
    /// Represents Answering machine detection settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents answering machine detection settings")]
    [TrackModifiedProperties(true)]
    public class AnsweringMachineDetectionSettingsData
    {
        #region Properties

        /// <summary>
        /// Indicates the AMD engine
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        [Description("AMD engine")]
        public Identifier? Engine { get; set; }

        /// <summary>
        /// Indicates the AMD prompt
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        [Description("AMD prompt")]
        public Identifier? Prompt { get; set; }

        #endregion Properties
    }

    /// <summary>
    /// Represents dial settings
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents dial settings")]
    public class DialSettings
    {
        #region Properties

        /// <summary>
        /// Indicates the activity's dialing mode
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Activity's dialing mode")]
        public DialingMode DialingMode { get; set; }

        /// <summary>
        /// Indicates the activity's abandon rate interpretation
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("Activity's abandon rate interpretation")]
        public OutboundAbandonRateMode AbandonRateInterpretation { get; set; }

        /// <summary>
        /// Indicates the activity's target abandon rate (in percents)
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        [Description("Activity's target abandon rate (in percents)")]
        public Int32 TargetAbandons { get; set; }

        /// <summary>
        /// Indicates the activity's maximum abandon rate (in percents)
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)]
        [Description("Activity's maximum abandon rate (in percents)")]
        public Int32 MaxAbandons { get; set; }

        /// <summary>
        /// Indicates the activity's power (number of dialing line per agent) in ratio mode, or the agents bootstrap in parallel mode
        /// </summary>
        [DataMember(Order = 5, IsRequired = true)]
        [Description("Activity's dialing lines per agents (in power related modes)")]
        public Int32 DialPerAgent { get; set; }

        /// <summary>
        /// Indicates the activity's maximum number of dialing lines per agents
        /// </summary>
        [DataMember(Order = 6, IsRequired = true)]
        [Description("Activity's maximum number of dialing lines per agents")]
        public Int32 MaxDialPerAgent { get; set; }
        #endregion Properties
    }
    #endregion Dialing settings
}
