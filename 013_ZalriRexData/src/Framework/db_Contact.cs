using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZalriRex.Data
{
    /// <summary>
    /// The contact columns; each value is the column's slot in a contact row's values.
    /// </summary>
    public enum enumDbFieldType
    {
        Uui = 13,
        Cc = 17,
        Subject = 18,
        MsgReceived = 48,
        MsgSend = 49,
        HoldTime = 53,
    }

    /// <summary>
    /// Base of the contact rows: one value slot per contact column, filled by the subclasses' setters.
    /// </summary>
    [Serializable]
    public abstract class db_Contact
    {
        const int FieldCount = 64;
        static readonly Dictionary<Type, Dictionary<enumDbFieldType, PropertyInfo>> s_Fields = new Dictionary<Type, Dictionary<enumDbFieldType, PropertyInfo>>();

        protected object[] m_Values = new object[FieldCount];

        /// <summary>
        /// Registers (once) and returns the columns that the type's properties fill, by their DbFieldInfo attribute.
        /// </summary>
        protected static Dictionary<enumDbFieldType, PropertyInfo> GetFields(Type type)
        {
            lock (s_Fields)
            {
                Dictionary<enumDbFieldType, PropertyInfo> fields;
                if (!s_Fields.TryGetValue(type, out fields))
                {
                    fields = new Dictionary<enumDbFieldType, PropertyInfo>();
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        DbFieldInfoAttribute info = (DbFieldInfoAttribute)Attribute.GetCustomAttribute(property, typeof(DbFieldInfoAttribute));
                        if (info != null)
                            fields[info.FieldType] = property;
                    }
                    s_Fields[type] = fields;
                }
                return fields;
            }
        }
    }

    public static class Helpers
    {
        /// <summary>
        /// Returns the text cut to at most maxLength characters (null stays null).
        /// </summary>
        public static string TruncateString(string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            return value.Substring(0, maxLength);
        }
    }
}
