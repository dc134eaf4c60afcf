/*
 * Exposes schema-described plugin settings to a property grid, each descriptor backed by a node in
 * the plugin's XML data. Construction turns the schema node's ancestry into an XPath into the
 * data, then maps the declared type and "use" to either a plain type or a wrapper class. GetValue
 * builds a fresh wrapper from the same schema node, data and paths, or converts the node text for
 * plain types. SetValue writes text back and marks the plugin modified. The static GridFilters
 * object is shared by every descriptor and drives IsBrowsable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Belnolia.Client.Admin
{
	public class PropertyGridFilters
	{
		public bool OnlyShowDefined { get; set; }
		public bool ShowAdvanced { get; set; }

		public PropertyGridFilters()
		{
			// OnlyShowDefined keeps its default of false, so a new filter hides only settings
			// whose Level is "Advanced".
			ShowAdvanced = false;
		}
	}

	public class XmlPluginSettingPropertyDescriptor : PropertyDescriptor
	{
		private Plugin m_Plugin;

		public static PropertyGridFilters GridFilters { get; private set; }

		static XmlPluginSettingPropertyDescriptor()
		{
			// One filter instance serves all descriptors, so changing it affects each descriptor's
			// IsBrowsable the next time it is read.
			GridFilters = new PropertyGridFilters();
		}

		private System.Xml.XmlNode m_SchemaNode;

		private System.Xml.XmlNode m_Data;
		private string m_DataPath;
		private string m_DataRootPath;

		private bool m_IsBrowsable = true;
		private Type m_PropertyType;

		private System.Xml.XmlNamespaceManager m_NameSpaceManager;
		private string m_Level;

		/// <summary>
		/// A SettingPropertyChoice is named by its key attribute; any other schema node is named by
		/// the name attribute of its third ancestor, its xs:attribute or xs:element declaration.
		/// </summary>
		public XmlPluginSettingPropertyDescriptor(Plugin plugin, System.Xml.XmlNode schemaNode, System.Xml.XmlNode data, System.Xml.XmlNamespaceManager nameSpaceManager) : base(schemaNode.Name.Equals("SettingPropertyChoice") ? schemaNode.Attributes["key"].Value : schemaNode.ParentNode.ParentNode.ParentNode.Attributes["name"].Value, null)
		{
			m_Plugin = plugin;

			m_SchemaNode = schemaNode;
			m_NameSpaceManager = nameSpaceManager;

			m_Data = data;

			// Paths must be built before anything reads or writes the data, and BuildDataPath also
			// decides whether the setting already exists.
			BuildDataPath();

			m_PropertyType = ExtractPropertyType();

			try
			{
				// A missing Level attribute throws here and is swallowed, leaving m_Level null,
				// which IsBrowsable treats as not advanced.
				m_Level = m_SchemaNode.Attributes["Level"].Value;
			}
			catch
			{ }
		}

		private void BuildDataPath()
		{
			if (m_SchemaNode.Name.Equals("SettingProperty"))
			{
				// Names are gathered from the schema node up to the document root, so the list
				// runs leaf to root until it is reversed.
				List<string> path = new List<string>();

				XmlNode n = m_SchemaNode;

				if (n.LocalName == "attribute" && n.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
				{
					path.Add("@" + n.Attributes["name"].Value);
				}
				else if (n.LocalName == "element" && n.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
				{
					path.Add(n.Attributes["name"].Value);
				}

				while (n.ParentNode != null)
				{
					n = n.ParentNode;

					// Only xs:attribute and xs:element ancestors add a step, so xs:complexType or
					// xs:sequence levels between them are skipped.
					if (n.LocalName == "attribute" && n.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
					{
						path.Add("@" + n.Attributes["name"].Value);
					}
					else if (n.LocalName == "element" && n.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
					{
						path.Add(n.Attributes["name"].Value);
					}
				}

				// Ancestors element "application" and attribute "timeout" give the list
				// ["@timeout","application"]. Reversed, this yields data path
				// "application/@timeout" and root path "application".
				path.Reverse();
				m_DataPath = string.Join("/", path);

				// The root path drops the last step. An empty list gives Take(-1), which yields
				// nothing, so the root path is "".
				m_DataRootPath = string.Join("/", path.Take(path.Count - 1));

				XmlNodeList node = m_Data.SelectNodes(m_DataPath);
				// A setting counts as defined only when the data already holds a node at its path.
				m_IsBrowsable = node != null && node.Count > 0;
			}
			else if (m_SchemaNode.Name.Equals("SettingPropertyChoice"))
			{
				m_DataRootPath = "application";

				m_DataPath = m_SchemaNode.Attributes["key"].Value;

				// With key "Foo" the query is "application/add[@key='Foo']".
				XmlNode node = m_Data.SelectSingleNode(m_DataRootPath + string.Format("/add[@key='{0}']", m_DataPath));
				m_IsBrowsable = node != null;
			}
		}

		private Type ExtractPropertyType()
		{
			if (m_SchemaNode.Name.Equals("SettingProperty"))
			{
				XmlNode n = m_SchemaNode;

				// The declaration is the third ancestor, the same node used for the constructor's
				// name and by SetValue.
				n = m_SchemaNode.ParentNode.ParentNode.ParentNode;
				if (n.LocalName == "attribute" && n.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
				{
					string strType = n.Attributes["type"].Value;
					// The type is compared using the declaration's own namespace prefix, so
					// "xs:string" matches only when that prefix is "xs".
					if(strType == n.Prefix + ":string")
					{
						string use = null;
						try
						{
							XmlAttribute attr = n.Attributes["use"];
							if(attr != null)
							{
								use = attr.Value;
							}
						}
						catch{ }

						// Only use="required" maps to a plain CLR type. A missing or other "use"
						// value maps to the optional wrapper, which can represent an absent value.
						if(use == "required")
						{
							return typeof(string);
						}
						else
						{
							return typeof(XmlOptionalString);
						}
					}
					else if (strType == n.Prefix + ":boolean")
					{
						string use = null;
						try
						{
							XmlAttribute attr = n.Attributes["use"];
							if(attr != null)
							{
								use = attr.Value;
							}
						}
						catch{ }

						if(use == "required")
						{
							return typeof(bool);
						}
						else
						{
							return typeof(XmlOptionalBoolean);
						}
					}
					else if(strType == n.Prefix + ":integer" || strType == n.Prefix + ":int")
					{
						string use = null;
						try
						{
							XmlAttribute attr = n.Attributes["use"];
							if(attr != null)
							{
								use = attr.Value;
							}
						}
						catch{ }

						// For integer settings the schema node's own Type attribute picks a
						// duration wrapper for milliseconds, seconds or minutes; without it the
						// setting is a plain or optional int.
						XmlAttribute xType = m_SchemaNode.Attributes["Type"];
						if(xType != null && xType.Value == "MsDuration")
						{
							if(use == "required")
							{
								return typeof(XmlMsDuration);
							}
							else
							{
								return typeof(XmlOptionalMsDuration);
							}
						}
						else if(xType != null && xType.Value == "SecDuration")
						{
							if(use == "required")
							{
								return typeof(XmlSecDuration);
							}
							else
							{
								return typeof(XmlOptionalSecDuration);
							}
						}
						else if(xType != null && xType.Value == "MinDuration")
						{
							if(use == "required")
							{
								return typeof(XmlMinDuration);
							}
							else
							{
								return typeof(XmlOptionalMinDuration);
							}
						}
						else if(use == "required")
						{
							return typeof(int);
						}
						else
						{
							return typeof(XmlOptionalInt);
						}
					}
					else
					{
						// Any other xs:attribute type, such as a restricted or enumerated one, is
						// handled by XmlChoice.
						return typeof(XmlChoice);
					}
				}
				else if (n.LocalName == "element" && n.NamespaceURI == "http://www.w3.org/2001/XMLSchema" && m_SchemaNode.Attributes["Type"].Value == "StringList")
				{
					return typeof(XmlStringList);
				}
				else if (n.LocalName == "element" && n.NamespaceURI == "http://www.w3.org/2001/XMLSchema" && m_SchemaNode.Attributes["Type"].Value == "KeyValueList")
				{
					return typeof(XmlKeyValueList);
				}
				else
				{
					return typeof(object);
				}
			}
			else if(m_SchemaNode.Name.Equals("SettingPropertyChoice"))
			{
				// Choice types are matched against the literal "xs:" prefix, and every choice maps
				// to an optional wrapper. An unmatched type falls through and returns null.
				string type = m_SchemaNode.Attributes["type"].Value;
				if(type == "xs:string")
				{
					return typeof(XmlOptionalString);
				}
				else if (type == "xs:boolean")
				{
					return typeof(XmlOptionalBoolean);
				}
				else if (type == "xs:integer" || type == "xs:int")
				{
					return typeof(XmlOptionalInt);
				}
				else if (type == "MsDuration")
				{
					return typeof(XmlOptionalMsDuration);
				}
				else if (type == "SecDuration")
				{
					return typeof(XmlOptionalSecDuration);
				}
				else if (type == "MinDuration")
				{
					return typeof(XmlOptionalMinDuration);
				}
				else if (type == "Authentication")
				{
					return typeof(XmlChoice);
				}
			}
			return null;
		}

		public override Type PropertyType
		{
			get { return m_PropertyType; }
		}

		public override void SetValue(object component, object value)
		{
			// A missing node can only be created when the declaration is an xs:attribute; for
			// elements this method throws.
			XmlNode node = m_Data.SelectSingleNode(m_DataPath);

			if (node == null)
			{
				System.Xml.XmlNode nSchema = m_SchemaNode.ParentNode.ParentNode.ParentNode;

				// It is an attribute
				if (nSchema.LocalName == "attribute" && nSchema.NamespaceURI == "http://www.w3.org/2001/XMLSchema")
				{
					XmlAttribute newAttr = m_Data.OwnerDocument.CreateAttribute(nSchema.Attributes["name"].Value);

					m_Data.SelectSingleNode(m_DataRootPath).Attributes.Append(newAttr);

					node = newAttr;
				}
				else
				{
					throw new NotImplementedException();
				}
			}

			if (node != null)
			{
				// Enum values are stored as their numeric value rather than their name.
				if (value.GetType().IsEnum)
				{
					if (node.NodeType == System.Xml.XmlNodeType.Attribute)
					{
						node.Value = ((int)value).ToString();
					}
					else
					{
						node.InnerText = ((int)value).ToString();
					}
				}
				else
				{
					if (node.NodeType == System.Xml.XmlNodeType.Attribute)
					{
						// Other values use ToString, so required bools are written as "True" or
						// "False".
						node.Value = value.ToString();
					}
					else
					{
						node.InnerText = value.ToString();
					}
				}
			}

			// Ask the Plugin to update the setting
			m_Plugin.MarkSettingsAsModified();
		}

		/// <summary>
		/// Wrapper types get a new object on every call, built from the current XML; edits made
		/// through the wrapper's own setters are written directly to the data.
		/// </summary>
		public override object GetValue(object component)
		{
			try
			{
				if (m_PropertyType == typeof(XmlStringList))
				{
					return new XmlStringList(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlChoice))
				{
					return new XmlChoice(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlOptionalString))
				{
					return new XmlOptionalString(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlOptionalInt))
				{
					return new XmlOptionalInt(m_Plugin, m_SchemaNode, m_Data, m_DataPath,m_DataRootPath, m_NameSpaceManager);
				}
				else if(m_PropertyType == typeof(XmlOptionalMsDuration))
				{
					return new XmlOptionalMsDuration(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlMsDuration))
				{
					return new XmlMsDuration(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlOptionalSecDuration))
				{
					return new XmlOptionalSecDuration(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlSecDuration))
				{
					return new XmlSecDuration(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlOptionalMinDuration))
				{
					return new XmlOptionalMinDuration(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlMinDuration))
				{
					return new XmlMinDuration(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlKeyValueList))
				{
					return new XmlKeyValueList(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else if (m_PropertyType == typeof(XmlOptionalBoolean))
				{
					return new XmlOptionalBoolean(m_Plugin, m_SchemaNode, m_Data, m_DataPath, m_DataRootPath, m_NameSpaceManager);
				}
				else
				{
					XmlNode node = m_Data.SelectSingleNode(m_DataPath);
					if (node != null)
					{
						// Required settings convert the attribute value or element text.
						string text = node.NodeType == System.Xml.XmlNodeType.Attribute ? node.Value : node.InnerText;
						// Conversion uses the invariant culture, e.g. "30" becomes 30 for an int
						// property. A missing node, or text that fails to convert, yields null
						// because exceptions are swallowed.
						return Convert.ChangeType(text, m_PropertyType, System.Globalization.CultureInfo.InvariantCulture);
					}
				}
			}
			catch
			{ }

			return null;
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}

		public override Type ComponentType
		{
			get { return null; }
		}

		/// <summary>
		/// Reset is never offered, so ResetValue's empty body is never expected to run.
		/// </summary>
		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override void ResetValue(object component)
		{
		}

		public override bool ShouldSerializeValue(object component)
		{
			return false;
		}

		public override string Category
		{
			get
			{
				try
				{
					// A missing Category attribute makes the indexer return null. Reading Value
					// then throws, which is caught and gives null; Attributes maps that null to
					// the default category.
					return m_SchemaNode.Attributes["Category"].Value;
				}
				catch
				{ }

				return null;
			}
		}


		public override string Description
		{
			get
			{				
				try
				{
					// The description is the property name in parentheses, e.g. "(timeout)".
					return "(" + this.Name + ")";
				}
				catch
				{ }

				return string.Empty;
			}
		}

		public override bool IsBrowsable
		{
			get
			{
				// Advanced settings are hidden unless ShowAdvanced is on. Any visible setting is
				// further hidden when OnlyShowDefined is set and the data has no node for it.
				if(!GridFilters.ShowAdvanced)
				{
					if(m_Level != null && m_Level.Equals("Advanced"))
					{
						return false;
					}
					else
					{
						return !GridFilters.OnlyShowDefined || m_IsBrowsable;
					}
				}
				else
				{
					return !GridFilters.OnlyShowDefined || m_IsBrowsable;
				}
			}
		}

		public override AttributeCollection Attributes
		{
			get
			{
				// A schema node without a Category attribute gets the default category.
				return new AttributeCollection(new CategoryAttribute(this.Category ?? CategoryAttribute.Default.Category));
			}
		}
	}
}
