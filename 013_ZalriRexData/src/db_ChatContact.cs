/*
 * Chat-specific contact record extending db_Contact with one string value and two integer
 * counters. The string is passed through Helpers.TruncateString with a limit of 250 before it is
 * stored. Each setter writes its backing field and then copies that same value into a fixed slot
 * of the inherited m_Values array, so the getter and m_Values stay in step.
 */
using System;

namespace ZalriRex.Data
{
    [Serializable]
    [DBSerializable(ClusteredPrimaryKey = false, Version = "1")]
    public class db_ChatContact : db_Contact
    {
        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, and hands
        /// this class's type to the inherited GetFields.
        /// </summary>
        static db_ChatContact()
        {
            db_ChatContact.GetFields(typeof(ZalriRex.Data.db_ChatContact));
        }

        public db_ChatContact()
            : base()
        {
        }

        string m_Uui;
        int m_MsgSend;
        int m_MsgReceived;

        [DBSerializableField(DoNotShrink = true)]
        [DbFieldInfo(FieldType = enumDbFieldType.Uui)]
        public string Uui
        {
            get
            {
                return m_Uui;
            }

            set
            {
                m_Uui = Helpers.TruncateString(value, 250);
                // The slot gets the processed string, not the raw value, so it matches what the
                // getter returns.
                this.m_Values[13] = m_Uui;
            }
        }

        [DBSerializableField]
        [DbFieldInfo(FieldType = enumDbFieldType.MsgSend)]
        public int MsgSend
        {
            get
            {
                return m_MsgSend;
            }

            set
            {
                m_MsgSend = value;
                this.m_Values[49] = m_MsgSend;
            }
        }

        [DBSerializableField]
        [DbFieldInfo(FieldType = enumDbFieldType.MsgReceived)]
        public int MsgReceived
        {
            get
            {
                return m_MsgReceived;
            }

            set
            {
                m_MsgReceived = value;
                this.m_Values[48] = m_MsgReceived;
            }
        }
    }
}
