/*
 * Mirrors one integer setting stored in a plugin's XML data. The constructor reads the node at the
 * data path into a cached value, and assigning Value writes the number back through ChangeXml.
 * ChangeXml creates the attribute under the root path if it is missing. The schema node's third
 * ancestor must be an xs:attribute declaration, or a write throws. Every write marks the plugin's
 * settings as modified.
 */
using System;
using System.Xml;

namespace Belnolia.Client.Admin
{
	public class XmlMinDuration
	{
		private Plugin m_Plugin;
		private int m_Value;

		private System.Xml.XmlNode m_Data;
		private string m_DataPath;
		private string m_DataRootPath;

		private System.Xml.XmlNode m_SchemaNode;


		public int Value
		{
			get
			{
				return m_Value;
			}
			set
			{
				// Only a real change reaches the XML, so re-assigning the cached value writes
				// nothing and does not mark the settings modified.
				if (m_Value != value)
				{
					m_Value = value;
					ChangeXml();
				}
			}
		}

		private void ChangeXml()
		{
			System.Xml.XmlNode n = m_Data.SelectSingleNode(m_DataPath);
			if (n == null)
			{
				// The third ancestor of the schema node is the xs:attribute declaration whose name
				// attribute gives the attribute to create.
				System.Xml.XmlNode nSchema = m_SchemaNode.ParentNode.ParentNode.ParentNode;

				// Attribute doesn't exists
				// It is an attribute
				if (nSchema.LocalName == "attribute" && nSchema.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
				{
					XmlAttribute newAttr = m_Data.OwnerDocument.CreateAttribute(nSchema.Attributes["name"].Value);

					// The new attribute is attached to the element at the root path, e.g.
					// "application" for a data path of "application/@timeout".
					m_Data.SelectSingleNode(m_DataRootPath).Attributes.Append(newAttr);

					newAttr.Value = XmlConvert.ToString(Value);
					n = newAttr;
				}
				else
				{
					throw new NotImplementedException();
				}
			}
			else
			{
				System.Xml.XmlNode nSchema = m_SchemaNode.ParentNode.ParentNode.ParentNode;

				// Attribute exists
				// It is an attribute
				if (nSchema.LocalName == "attribute" && nSchema.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
				{
					n.Value = XmlConvert.ToString(Value);
				}
				else
				{
					throw new NotImplementedException();
				}
			}
			m_Plugin.MarkSettingsAsModified();
		}

		public XmlMinDuration(Plugin plugin, System.Xml.XmlNode schemaNode, System.Xml.XmlNode data, string dataPath, string dataRootPath, System.Xml.XmlNamespaceManager nameSpaceManager)
		{
			m_Plugin = plugin;

			m_SchemaNode = schemaNode;

			m_Data = data;
			m_DataPath = dataPath;
			m_DataRootPath = dataRootPath;

			System.Xml.XmlNode n = m_Data.SelectSingleNode(m_DataPath);
			if (n != null)
			{
				string value = string.Empty;
				if (n.NodeType == System.Xml.XmlNodeType.Attribute)
				{
					value = n.Value;
				}
				else
				{
					value = n.InnerText;
				}

				// An attribute supplies its Value and an element supplies its InnerText; text that
				// is not an integer makes the constructor throw.
				m_Value = System.Xml.XmlConvert.ToInt32(value);
			}
			else
			{
				// -1 stands for a missing node, and setting Value to -1 while the node is missing
				// writes nothing.
				m_Value = -1;
			}
		}
	}
}
