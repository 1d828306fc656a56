using System;
using System.Xml;

namespace Zenlanix
{
    /// <summary>
    /// XML文档的读写辅助函数
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// 建立一个只有根节点的文档
        /// </summary>
        public static XmlDocument CreateXmlDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            doc.AppendChild(doc.CreateElement("Root"));

            return doc;
        }

        public static XmlNode AppendChildNode(XmlNode parent, string name)
        {
            return parent.AppendChild(parent.OwnerDocument.CreateElement(name));
        }

        public static XmlNode AppendChildNode(XmlNode parent, string name, string value)
        {
            XmlNode node = AppendChildNode(parent, name);
            node.InnerText = value == null ? String.Empty : value;

            return node;
        }

        /// <summary>
        /// Written as "True" or "False", which GetSubNodeBoolean reads back.
        /// </summary>
        public static XmlNode AppendChildNode(XmlNode parent, string name, bool value)
        {
            return AppendChildNode(parent, name, value ? Boolean.TrueString : Boolean.FalseString);
        }

        /// <summary>
        /// An absent node gives String.Empty.
        /// </summary>
        public static string GetSubNodeInnerText(XmlNode parent, string name)
        {
            XmlNode node = parent.SelectSingleNode(name);
            return node == null ? String.Empty : node.InnerText;
        }

        /// <summary>
        /// "True" in any case, or "1", gives true; anything else, an absent node too, gives false.
        /// </summary>
        public static bool GetSubNodeBoolean(XmlNode parent, string name)
        {
            string text = GetSubNodeInnerText(parent, name).Trim();
            return String.Compare(text, Boolean.TrueString, true) == 0 || text == "1";
        }
    }
}
