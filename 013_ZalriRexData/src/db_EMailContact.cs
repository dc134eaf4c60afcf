/*
 * E-mail-specific contact record extending db_Contact with two string values and one integer. Both
 * string setters pass their input through Helpers.TruncateString with a limit of 250 before
 * storing it. Every setter then mirrors the stored value into a fixed slot of the inherited
 * m_Values array, so the getters and m_Values agree.
 */
using System;

namespace ZalriRex.Data
{
    [Serializable]
    [DBSerializable(ClusteredPrimaryKey = false, Version = "1")]
    public class db_EMailContact : db_Contact
    {
        /// <summary>
        /// Executes once for this type, before any instance or static member is used, and passes
        /// this class's type to the inherited GetFields.
        /// </summary>
        static db_EMailContact()
        {
            db_EMailContact.GetFields(typeof(ZalriRex.Data.db_EMailContact));
        }

        public db_EMailContact()
            : base()
        {
        }

        string m_Cc;
        string m_Subject;
        int m_HoldTime;

        [DbFieldInfo(FieldType = enumDbFieldType.Cc)]
        [DBSerializableField(DoNotShrink = true)]
        public string Cc
        {
            get
            {
                return m_Cc;
            }

            set
            {
                m_Cc = Helpers.TruncateString(value, 250);
                this.m_Values[17] = m_Cc;
            }
        }

        [DBSerializableField(DoNotShrink = true)]
        [DbFieldInfo(FieldType = enumDbFieldType.Subject)]
        public string Subject
        {
            get
            {
                return m_Subject;
            }

            set
            {
                m_Subject = Helpers.TruncateString(value, 250);
                this.m_Values[18] = m_Subject;
            }
        }

        [DbFieldInfo(FieldType = enumDbFieldType.HoldTime)]
        [DBSerializableField]
        public int HoldTime
        {
            get
            {
                return m_HoldTime;
            }
            set
            {
                // Unlike Cc and Subject, the integer is stored unchanged, with no length
                // processing.
                m_HoldTime = value;
                this.m_Values[53] = m_HoldTime;
            }
        }
    }
}
