/*
 * Declares the address book contracts: an empty Summary subclass, a read model whose Id and
 * Description are both required on deserialization, and creation and update payloads whose single
 * Description member is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized address book")]
    public class AddressBookSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents address book")]
    public class AddressBook
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public String Description { get; set; }
    }

    /// <summary>
    /// The creation and update payloads have the same single member; they differ only in type name
    /// and Description text.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents address book creation data")]
    [TrackModifiedProperties(true)]
    public class AddressBookCreationData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }

    [Serializable]
    [DataContract]
    [Description("Represents address book updatable data")]
    [TrackModifiedProperties(true)]
    public class AddressBookData
    {
        [DataMember(Order = 0, IsRequired = false)]
        public String Description { get; set; }
    }
}
