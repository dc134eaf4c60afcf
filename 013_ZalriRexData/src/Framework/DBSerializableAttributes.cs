using System;
using System.Data;

namespace ZalriRex.Data
{
    /// <summary>
    /// Marks a class as a row of a database table for the DB serializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DBSerializableAttribute : Attribute
    {
        public string TableName { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public bool ClusteredPrimaryKey { get; set; } = true;
    }

    /// <summary>
    /// Marks a property as a column of the row's table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBSerializableFieldAttribute : Attribute
    {
        public int Length { get; set; }
        public string Description { get; set; }
        public string Collate { get; set; }
        public bool Nullable { get; set; } = true;
        public SqlDbType FieldType { get; set; } = SqlDbType.Variant;
        public bool DoNotShrink { get; set; }
    }

    /// <summary>
    /// Marks a column as part of the primary key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBPrimaryKeyFieldAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the contact column (and so the slot of the row's values) that a property fills.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbFieldInfoAttribute : Attribute
    {
        public enumDbFieldType FieldType { get; set; }
    }
}
