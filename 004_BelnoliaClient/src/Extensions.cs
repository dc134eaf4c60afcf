using System.Xml;

namespace Belnolia.Client
{
    public static class Extensions
    {
        /// <summary>
        /// Returns null for a null node, an empty or null attribute name, a text node or any other
        /// node without attributes, or an attribute that is not present.
        /// </summary>
        public static string GetAttributeValue(this XmlNode node, string attributeName)
        {
            if (node == null || string.IsNullOrEmpty(attributeName))
            {
                return null;
            }
            if (node.NodeType == XmlNodeType.Text || node.Attributes == null)
            {
                return null;
            }
            XmlAttribute temp = node.Attributes[attributeName];
            if (temp == null)
            {
                return null;
            }
            return temp.Value;
        }
    }
}
