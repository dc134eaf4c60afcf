/*
 * Wraps one plugin setting held in an XML data node so that a property grid can read and write it
 * as a typed value. FindNode locates the setting in one of two ways: as a path under the data for
 * plain settings, or, when the schema node is a choice, as the value attribute of the add element
 * whose key is the data path under the root path. Each write goes straight into that XML and then
 * marks the plugin modified. Optional wrappers return null for a missing node and remove the
 * setting when given null. Required durations return -1 instead, and the list wrappers rebuild an
 * existing element's add children on every set.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Belnolia.Client.Admin
{
    /// <summary>
    /// Common part of the setting wrappers that XmlPluginSettingPropertyDescriptor hands to the
    /// property grid: finds the setting in the plugin data (an attribute at the data path, or for
    /// a SettingPropertyChoice the value of application/add[@key]) and writes changes straight
    /// back, marking the plugin modified. Writing null removes an optional setting.
    /// </summary>
    public abstract class XmlSettingValue
    {
        /// <summary>
        /// The plugin whose MarkSettingsAsModified is called after each write, so the console knows
        /// to store its settings.
        /// </summary>
        protected readonly Plugin m_Plugin;
        protected readonly XmlNode m_SchemaNode;
        protected readonly XmlNode m_Data;
        /// <summary>
        /// For plain settings this is an XPath relative to m_Data. For choice settings it is the
        /// key of the add element.
        /// </summary>
        protected readonly string m_DataPath;
        /// <summary>
        /// XPath to the element that receives newly created attributes or add elements when the
        /// setting is not present yet.
        /// </summary>
        protected readonly string m_DataRootPath;
        protected readonly XmlNamespaceManager m_NameSpaceManager;

        protected XmlSettingValue(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
        {
            m_Plugin = plugin;
            m_SchemaNode = schemaNode;
            m_Data = data;
            m_DataPath = dataPath;
            m_DataRootPath = dataRootPath;
            m_NameSpaceManager = nameSpaceManager;
        }

        private bool IsChoice
        {
            // Exact, case-sensitive comparison with the node's qualified name, so a prefixed name
            // does not count as a choice.
            get { return m_SchemaNode.Name.Equals("SettingPropertyChoice"); }
        }

        /// <summary>The node holding the setting, null when the data has none.</summary>
        protected XmlNode FindNode()
        {
            // With root path "appSettings" and data path "Timeout", the query is
            // "appSettings/add[@key='Timeout']/@value".
            if (IsChoice)
                return m_Data.SelectSingleNode(string.Format("{0}/add[@key='{1}']/@value", m_DataRootPath, m_DataPath));
            return m_Data.SelectSingleNode(m_DataPath);
        }

        protected string ReadText()
        {
            XmlNode n = FindNode();
            if (n == null)
                return null;
            // An attribute yields its value. An element yields the concatenated text of all its
            // descendants.
            return n.NodeType == XmlNodeType.Attribute ? n.Value : n.InnerText;
        }

        protected void WriteText(string text)
        {
            XmlNode n = FindNode();
            // Null means removal. If the node is already missing, nothing changes, but the plugin
            // is still marked modified further down.
            if (text == null)
            {
                if (n is XmlAttribute)
                {
                    XmlAttribute attr = (XmlAttribute)n;
                    if (IsChoice)
                        attr.OwnerElement.ParentNode.RemoveChild(attr.OwnerElement);
                    else
                        attr.OwnerElement.Attributes.Remove(attr);
                }
            }
            else if (n == null)
            {
                // The root is looked up again on each write. If the root path matches nothing,
                // root is null and the append throws NullReferenceException.
                XmlNode root = m_Data.SelectSingleNode(m_DataRootPath);
                // m_Data may itself be the XmlDocument, whose OwnerDocument is null, hence the
                // cast fallback.
                XmlDocument doc = m_Data.OwnerDocument ?? (XmlDocument)m_Data;
                if (IsChoice)
                {
                    XmlElement add = doc.CreateElement("add");
                    add.SetAttribute("key", m_DataPath);
                    add.SetAttribute("value", text);
                    root.AppendChild(add);
                }
                else
                {
                    // Only the last path step is used, and it must be an attribute step. For
                    // example, "server/@port" gives "@port", and the new attribute "port" goes
                    // onto the root element, not onto "server". With no slash, LastIndexOf returns
                    // -1 and the whole path is taken.
                    int slash = m_DataPath.LastIndexOf('/');
                    string name = m_DataPath.Substring(slash + 1);
                    if (!name.StartsWith("@"))
                        throw new NotImplementedException();
                    XmlAttribute attr = doc.CreateAttribute(name.Substring(1));
                    attr.Value = text;
                    root.Attributes.Append(attr);
                }
            }
            else if (n.NodeType == XmlNodeType.Attribute)
            {
                n.Value = text;
            }
            else
            {
                n.InnerText = text;
            }
            // Runs on every branch, including a null write that found nothing to remove.
            m_Plugin.MarkSettingsAsModified();
        }

        protected int? ReadInt()
        {
            string text = ReadText();
            // A non-integer or out-of-range text makes XmlConvert throw instead of returning null,
            // so malformed data surfaces on read.
            return text == null ? null : XmlConvert.ToInt32(text);
        }

        protected void WriteInt(int? value)
        {
            // XmlConvert writes culture-invariant digits, so 1500 is stored as "1500" regardless
            // of the console's locale.
            WriteText(value.HasValue ? XmlConvert.ToString(value.Value) : null);
        }
    }

    public class XmlOptionalString : XmlSettingValue
    {
        public XmlOptionalString(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }

        public string Value
        {
            get { return ReadText(); }
            set { WriteText(value); }
        }
    }

    public class XmlOptionalInt : XmlSettingValue
    {
        public XmlOptionalInt(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }

        public int? Value
        {
            get { return ReadInt(); }
            set { WriteInt(value); }
        }
    }

    public class XmlOptionalBoolean : XmlSettingValue
    {
        public XmlOptionalBoolean(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }

        public bool? Value
        {
            get
            {
                string text = ReadText();
                // XmlConvert accepts "true", "false", "1" and "0", after trimming whitespace. Any
                // other text throws.
                return text == null ? null : XmlConvert.ToBoolean(text);
            }
            // Written back as "true" or "false", even if the data previously held "1" or "0".
            set { WriteText(value.HasValue ? XmlConvert.ToString(value.Value) : null); }
        }
    }

    /// <summary>Optional duration in milliseconds.</summary>
    public class XmlOptionalMsDuration : XmlOptionalInt
    {
        public XmlOptionalMsDuration(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }
    }

    /// <summary>Optional duration in seconds.</summary>
    public class XmlOptionalSecDuration : XmlOptionalInt
    {
        public XmlOptionalSecDuration(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }
    }

    /// <summary>Optional duration in minutes.</summary>
    public class XmlOptionalMinDuration : XmlOptionalInt
    {
        public XmlOptionalMinDuration(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }
    }

    /// <summary>Required duration in milliseconds; -1 when the data has none, as XmlMinDuration.</summary>
    public class XmlMsDuration : XmlSettingValue
    {
        public XmlMsDuration(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }

        public int Value
        {
            // A missing setting and a stored -1 both read as -1, so callers cannot tell them
            // apart.
            get { return ReadInt() ?? -1; }
            set
            {
                // The comparison goes through the getter. Setting -1 on a missing setting
                // therefore writes nothing and leaves the plugin unmarked, while setting 300 on it
                // creates the attribute under the root. An unchanged value never marks the plugin.
                if (Value != value)
                    WriteInt(value);
            }
        }
    }

    /// <summary>Required duration in seconds; -1 when the data has none, as XmlMinDuration.</summary>
    public class XmlSecDuration : XmlMsDuration
    {
        public XmlSecDuration(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }
    }

    /// <summary>
    /// A value out of the enumeration that the schema declares for the setting's type.
    /// </summary>
    public class XmlChoice : XmlOptionalString
    {
        public XmlChoice(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }

        public IList<string> Choices
        {
            get
            {
                var choices = new List<string>();
                // Climbs three levels from the schema node to the element declaration whose type
                // attribute names the simple type. A shallower schema node makes a null ParentNode
                // throw.
                XmlNode declaration = m_SchemaNode.ParentNode.ParentNode.ParentNode;
                XmlAttribute type = declaration.Attributes["type"];
                if (type != null)
                {
                    // Drops any namespace prefix: "tns:Mode" becomes "Mode". Without a colon,
                    // IndexOf returns -1 and the whole value is kept.
                    string typeName = type.Value.Substring(type.Value.IndexOf(':') + 1);
                    // Searches the whole schema document by local name, ignoring namespaces. Every
                    // simpleType with that name contributes its enumeration values, in document
                    // order.
                    foreach (XmlElement value in m_SchemaNode.OwnerDocument.SelectNodes(string.Format("//*[local-name()='simpleType'][@name='{0}']//*[local-name()='enumeration']", typeName)))
                        choices.Add(value.GetAttribute("value"));
                }
                return choices;
            }
        }
    }

    /// <summary>
    /// A list of strings held as &lt;add value="..."/&gt; children of the setting's element.
    /// </summary>
    public class XmlStringList : XmlSettingValue
    {
        public XmlStringList(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }

        public IList<string> Values
        {
            get
            {
                var values = new List<string>();
                // A missing element yields an empty list rather than null.
                XmlNode n = FindNode();
                if (n != null)
                {
                    foreach (XmlElement add in n.SelectNodes("add"))
                        values.Add(add.GetAttribute("value"));
                }
                return values;
            }
            set
            {
                // The setter needs an existing element. A missing node throws
                // NullReferenceException at HasChildNodes, and a choice setting, which finds an
                // attribute, fails the cast.
                XmlElement n = (XmlElement)FindNode();
                // Clears every child, including comments and text, not only the add elements.
                while (n.HasChildNodes)
                    n.RemoveChild(n.FirstChild);
                foreach (string v in value)
                {
                    XmlElement add = n.OwnerDocument.CreateElement("add");
                    add.SetAttribute("value", v);
                    n.AppendChild(add);
                }
                // Marked even when the new list equals the old one.
                m_Plugin.MarkSettingsAsModified();
            }
        }
    }

    /// <summary>
    /// Key/value pairs held as &lt;add key="..." value="..."/&gt; children of the setting's element.
    /// </summary>
    public class XmlKeyValueList : XmlSettingValue
    {
        public XmlKeyValueList(Plugin plugin, XmlNode schemaNode, XmlNode data, string dataPath, string dataRootPath, XmlNamespaceManager nameSpaceManager)
            : base(plugin, schemaNode, data, dataPath, dataRootPath, nameSpaceManager)
        {
        }

        public IDictionary<string, string> Values
        {
            get
            {
                var values = new Dictionary<string, string>();
                XmlNode n = FindNode();
                if (n != null)
                {
                    foreach (XmlElement add in n.SelectNodes("add"))
                        values[add.GetAttribute("key")] = add.GetAttribute("value");
                }
                return values;
            }
            set
            {
                // Same requirement as the string list: the setting's element must already exist.
                XmlElement n = (XmlElement)FindNode();
                while (n.HasChildNodes)
                    n.RemoveChild(n.FirstChild);
                foreach (var pair in value)
                {
                    XmlElement add = n.OwnerDocument.CreateElement("add");
                    add.SetAttribute("key", pair.Key);
                    add.SetAttribute("value", pair.Value);
                    n.AppendChild(add);
                }
                // Entries are written in the dictionary's enumeration order, and the plugin is
                // marked even when nothing changed.
                m_Plugin.MarkSettingsAsModified();
            }
        }
    }
}
