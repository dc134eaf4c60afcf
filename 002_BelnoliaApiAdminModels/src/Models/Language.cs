/*
 * Declares the language contracts. The read model adds a required LanguageCode, and besides the
 * usual creation and update payloads a separate replacement payload is defined.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized language")]
    public class LanguageSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents language")]
    public class Language
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }

        /// <summary>
        /// Required like Id and Description, so incoming read-model data without a LanguageCode
        /// element fails to deserialize.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public String LanguageCode { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents language creation data")]
    [TrackModifiedProperties(true)]
    public class LanguageCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }

        /// <summary>
        /// Only the creation payload has LanguageCode; LanguageData and LanguageReplacementData
        /// carry Description alone.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        public String LanguageCode { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents language updatable data")]
    [TrackModifiedProperties(true)]
    public class LanguageData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    /// <summary>
    /// Same single optional member as LanguageData; only the type name distinguishes the two
    /// payloads.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents language replacement data")]
    [TrackModifiedProperties(true)]
    public class LanguageReplacementData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
