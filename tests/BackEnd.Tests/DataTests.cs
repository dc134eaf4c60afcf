/*
 * Checks through reflection that a contact row keeps its property values in a private m_Values
 * array. Each property writes the slot given by its DbFieldInfoAttribute, and long text is cut
 * when it is set.
 */
using System;
using System.Reflection;
using Xunit;
using ZalriRex.Data;

namespace BackEnd.Tests
{
    public class DataTests
    {
        static object[] RowValues(db_Contact row)
        {
            // Reads the private m_Values array, so a test sees the slot a setter wrote and not
            // just what the getter returns.
            return (object[])typeof(db_Contact).GetField("m_Values", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(row);
        }

        [Fact]
        public void ContactSettersFillTheSlotOfTheirColumn()
        {
            // Every property tagged with a contact column writes its value into that column's slot of the row.
            foreach (db_Contact row in new db_Contact[] { new db_ChatContact(), new db_EMailContact() })
            {
                foreach (PropertyInfo property in row.GetType().GetProperties())
                {
                    DbFieldInfoAttribute info = property.GetCustomAttribute<DbFieldInfoAttribute>();
                    if (info == null)
                        continue;
                    // Int properties get 42 and all others the string "x", so each value matches
                    // its property's type.
                    object value = property.PropertyType == typeof(int) ? 42 : "x";
                    property.SetValue(row, value);
                    Assert.Equal(value, RowValues(row)[(int)info.FieldType]);
                }
            }
        }

        [Fact]
        public void LongContactTextIsCutTo250Characters()
        {
            db_EMailContact mail = new db_EMailContact();
            mail.Subject = new string('s', 300);
            // A 300-character subject reads back as 250, and the stored slot holds that same cut
            // string.
            Assert.Equal(250, mail.Subject.Length);
            Assert.Equal(mail.Subject, RowValues(mail)[(int)enumDbFieldType.Subject]);
        }
    }
}
