using System;
using System.Data;
using System.Xml;
using System.Xml.Serialization;

namespace ZalriRex.Data
{
	/// <summary>
	/// The Setting class defines the table Settings.<br></br>
	/// </summary>
	[DBSerializableAttribute( TableName = "Settings" , Description = "Defines the setting justifications." , Version = "1.1" )]
	public class Setting
	{
		/// <summary>
		/// Public constructor.<br></br>
		/// </summary>
		public Setting()
			{
			}

		/// <summary>
		/// Copy Constructor.
		/// </summary>
		/// <param name="src"></param>
		public Setting( Setting src )
		{
			// This copies only Id and Description. Value is left null in the copy, so the
			// configuration document is not carried over.
			this.m_Id = src.m_Id;
			this.m_Description = src.m_Description;
		}

		#region Attributes
		/// <summary>
		/// Field Id of the table Settings in the database system.<br></br>
		/// Primary key.<br></br>
		/// Field length: 32.<br></br>
		/// </summary>
		[DBSerializableFieldAttribute( Length = 32, Collate = "Latin1_General_BIN" , Nullable = false , FieldType = SqlDbType.Char , Description = "The setting identifier." )] 
		[DBPrimaryKeyField] 
        public string Id { get { return m_Id; } set { m_Id = value; } } 
		/// <summary>
		/// Field Description of the table Settings in the database system.<br></br>
		/// Field length: 250.<br></br>
		/// </summary>
		[DBSerializableFieldAttribute( Length = 250 , Description = "The description of the setting." )] 
        public string Description { get { return m_Description; } set { m_Description = value; } }
		/// <summary>
		/// Field Value of the table Settings in the database system.<br></br>
		/// </summary>

		[DBSerializableFieldAttribute( Description = "Configuration" )]
		public XmlDocument Value { get { return m_Value; } set { m_Value = value; } }
		#endregion

		private string m_Id;
		private string m_Description;
		private XmlDocument m_Value;
	}
}
