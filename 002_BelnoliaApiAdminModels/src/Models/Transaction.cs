/*
 * Declares the transaction contracts: a summary form and a read-only record of who created a
 * transaction and when.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a summarized transaction")]
    public class TransactionSummary : Summary
    {
    }

    [Serializable]
    [DataContract]
    [Description("Represents transaction")]
    public class Transaction
    {
        [DataMember(Order = 0, IsRequired = true)]
        public String Id { get; set; }

        /// <summary>
        /// The creator is held as a UserSummary, not a full User.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public UserSummary CreatedBy { get; set; }

        /// <summary>
        /// Required like Id, so input missing the creation time fails deserialization.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        public DateTime Created { get; set; }
    }
}
