/*
 * Serializes HL7 data to XML and saves it to the path set through XmlPath. Each Write starts a
 * fresh document with a UTF-8 declaration and adds an hl7_data root carrying a version attribute.
 * Under the root it adds one field element per field, each with a name child and one value child
 * per value, and then saves. For example, field X with values a and b gives <hl7_data
 * version="1"><field><name>X</name><value>a</value><value>b</value></field></hl7_data>.
 */
using System;
using System.Xml;

namespace Telranor.Forms.Hl7
{
    public class Writer : IWriter
    {
        private string _xmlPath;
        private XmlDocument _xmlDocument;

        string IWriter.XmlPath
        {
            get
            {
                return _xmlPath;
            }
            set
            {
                _xmlPath = value;
            }
        }

        /// <summary>
        /// XmlPath has to be set before this call, because SaveFile writes to it.
        /// </summary>
        bool IWriter.Write(Data data, Format format)
        {
            // Replacing the document on each call keeps a second Write from adding another root
            // element, which XmlDocument rejects.
            CreateFile();
            Add(data);
            return SaveFile();
        }

        private void CreateFile()
        {
            _xmlDocument = new XmlDocument();

            XmlDeclaration xmlDeclaration = _xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
            _xmlDocument.AppendChild(xmlDeclaration);
        }

        private void Add(Data data)
        {
            // With no parent, the element is appended to the document itself and becomes the root.
            XmlNode hl7DataNode = AddChildNode("hl7_data");
            AddAttribute(hl7DataNode, "version", data.Version.ToString());

            foreach (var field in data.Fields)
            {
                Add(field, hl7DataNode);
            }
        }

        private void Add(Field field, XmlNode hl7DataNode)
        {
            XmlNode fieldNode = AddChildNode("field", hl7DataNode);
            AddChildNode("name", fieldNode, field.Name);
            Add(field.Values, fieldNode);
        }

        private void Add(System.Collections.Generic.List<string> values, XmlNode fieldNode)
        {
            foreach (string value in values)
            {
                AddChildNode("value", fieldNode, value);
            }            
        }

        private bool SaveFile()
        {
            // Any exception from Save, such as one for an invalid or inaccessible path, becomes
            // false.
            try
            {
                _xmlDocument.Save(_xmlPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public XmlNode AddChildNode(string nodeName, XmlNode parentNode = null, string nodeText = "")
        {
            XmlElement node = _xmlDocument.CreateElement(nodeName);

            if (parentNode == null)
            {
                _xmlDocument.AppendChild(node);
            }
            else
            {
                parentNode.AppendChild(node);
            }

            // Null or empty text leaves the element empty, so an empty value is still written as
            // <value />.
            if (node != null && String.IsNullOrEmpty(nodeText) == false)
            {
                node.InnerText = nodeText;
            }

            return node;
        }

        public void AddAttribute(XmlNode node, string attributeName, string attributeValue)
        {
            XmlAttribute attribute = _xmlDocument.CreateAttribute(attributeName);
            attribute.Value = attributeValue;
            node.Attributes.Append(attribute);
        }
    }
}
