/*
 * Keeps settings in an XML file under a single root element, addressed by XPath relative to that
 * root. The constructor loads the file at once and replaces a missing or unreadable file with an
 * empty root, which it writes to disk immediately. Getters fall back to caller defaults. Setters
 * build any missing elements along the path but change only the in-memory document, so Save must
 * be called to persist them. The sibling methods treat repeated elements at one path as an indexed
 * list, which SetSiblingSetting grows on demand.
 */
using System;
using System.IO;
using System.Xml;

namespace Telranor
{
    internal class XmlSettings
    {
        private string _filePath = "";
        private XmlDocument _xmlDocument = new XmlDocument();
        private string _rootName = "";

        /// <summary>
        /// Uses "settings" as the root element name.
        /// </summary>
        public XmlSettings(string filePath) : this(filePath, "settings")
        {
        }

        public XmlSettings(string filePath, string rootName)
        {
            _filePath = filePath;
            _rootName = rootName;
            // Load runs here, so constructing an instance can create the file, or replace it when
            // it fails to parse.
            Load();
        }

        public void Load()
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    // Any load failure, such as malformed XML, discards the file's contents and
                    // writes a fresh empty document over it.
                    _xmlDocument.Load(_filePath);
                }
                catch (Exception)
                {
                    CreateSettingsFile();
                }
            }
            else
            {
                CreateSettingsFile();
            }
        }

        private void CreateSettingsFile()
        {
            InitializeXmlDocument();
            Save();
        }

        private void InitializeXmlDocument()
        {
            // The root name goes into the markup verbatim, so it must be a valid XML element name.
            _xmlDocument.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + _rootName + "></" + _rootName + ">");
        }

        public bool Save()
        {
            return Save(_filePath);
        }

        /// <summary>
        /// Any write error yields false instead of an exception.
        /// </summary>
        private bool Save(string filePath)
        {
            try
            {
                _xmlDocument.Save(filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Resets only the in-memory document; the file changes on the next Save.
        /// </summary>
        public void Clear()
        {
            InitializeXmlDocument();
        }

        public void DeleteSetting(string xPath)
        {
            // Removes only the first match, whereas DeleteSiblingSettings removes every match.
            XmlNode node = _xmlDocument.SelectSingleNode(_rootName + "/" + xPath);
            if (node != null)
            {
                node.ParentNode.RemoveChild(node);
            }
        }

        public void DeleteSiblingSettings(string xPath)
        {
            foreach (XmlNode node in _xmlDocument.SelectNodes(_rootName + "/" + xPath))
            {
                node.ParentNode.RemoveChild(node);
            }
        }

        public int GetSetting(string xPath, int defaultValue)
        {
            string defaultText = Convert.ToString(defaultValue);
            string valueText = GetSetting(xPath, defaultText);
            try
            {
                // Non-numeric or out-of-range text falls back to defaultValue, as does a missing
                // node through the string overload.
                return Convert.ToInt32(valueText);
            }
            catch
            {
                return defaultValue;
            }
        }

        public void SetSetting(string xPath, int value)
        {
            string valueText = Convert.ToString(value);
            SetSetting(xPath, valueText);
        }

        public string GetSetting(string xPath, string defaultValue)
        {
            XmlNode node = _xmlDocument.SelectSingleNode(_rootName + "/" + xPath);
            if (node != null)
            {
                // InnerText joins all text below the node, so an element with children returns
                // their combined text.
                return node.InnerText;
            }
            return defaultValue;
        }

        public int GetSiblingSettingCount(string xPath)
        {
            return _xmlDocument.SelectNodes(_rootName + "/" + xPath).Count;
        }

        public string GetSiblingSetting(string xPath, int index, string defaultValue)
        {
            XmlNodeList nodes = _xmlDocument.SelectNodes(_rootName + "/" + xPath);
            // The index is zero-based in document order, and an out-of-range index gives the
            // default.
            if (index >= 0 && index < nodes.Count)
            {
                return nodes[index].InnerText;
            }
            return defaultValue;
        }

        public int GetSiblingSetting(string xPath, int index, int defaultValue)
        {
            XmlNodeList nodes = _xmlDocument.SelectNodes(_rootName + "/" + xPath);
            if (index < 0 || index >= nodes.Count)
            {
                return defaultValue;
            }

            try
            {
                return Convert.ToInt32(nodes[index].InnerText);
            }
            catch
            {
                return defaultValue;
            }
        }

        public void SetSetting(string xPath, string value)
        {
            XmlNode node = _xmlDocument.SelectSingleNode(_rootName + "/" + xPath);
            if (node == null)
            {
                // Creates each missing element along the path; e.g. "window/left" adds
                // <window><left></left></window> under the root as needed.
                node = CreateMissingNode(xPath);
            }
            node.InnerText = value;
        }

        public void SetSiblingSetting(string siblingXPath, string settingXPath, int index, string value)
        {
            if (index < 0)
            {
                return;
            }
            // Makes sure element number index exists before it is looked up.
            CreateSiblingNodes(siblingXPath, index);
            // The list is selected again because growing it rewrites the parent's InnerXml, which
            // replaces the old node objects.
            XmlNode siblingNode = _xmlDocument.SelectNodes(_rootName + "/" + siblingXPath)[index];
            // The setting path is built inside that one sibling, so each indexed element gets its
            // own copy of the child.
            CreateMissingNode(siblingNode, settingXPath).InnerText = value;
        }

        private XmlNode CreateMissingNode(string xPath)
        {
            XmlNode rootNode = _xmlDocument.SelectSingleNode(_rootName);
            return CreateMissingNode(rootNode, xPath);
        }

        private XmlNode CreateMissingNode(XmlNode parentNode, string relativeXPath)
        {
            // Each '/'-separated step is treated as a child element name and written as raw
            // markup.
            string[] nodeNames = relativeXPath.Split('/');
            XmlNode currentNode = parentNode;
            foreach (string nodeName in nodeNames)
            {
                XmlNode childNode = currentNode.SelectSingleNode(nodeName);
                if (childNode == null)
                {
                    // Appending to InnerXml reparses the node's contents and recreates its
                    // existing children as new objects, so childNode is looked up again
                    // afterwards.
                    currentNode.InnerXml = currentNode.InnerXml + "<" + nodeName + "></" + nodeName + ">";
                    childNode = currentNode.SelectSingleNode(nodeName);
                }
                currentNode = childNode;
            }
            // Returns the first node that matches the whole path from the original parent.
            return parentNode.SelectSingleNode(relativeXPath);
        }

        private void CreateSiblingNodes(string siblingXPath, int siblingIndex)
        {
            XmlNodeList siblings = _xmlDocument.SelectNodes(_rootName + "/" + siblingXPath);
            int siblingCount = siblings.Count;
            // Nothing needs to be added when the index already exists.
            if (siblingIndex < siblingCount)
            {
                return;
            }

            XmlNode lastSibling;
            // With no siblings yet, the whole path is created and that element counts as index 0.
            if (siblingCount == 0)
            {
                lastSibling = CreateMissingNode(siblingXPath);
                siblingCount++;
            }
            else
            {
                lastSibling = siblings[siblingCount - 1];
            }

            // Taken before the loop; this node stays in the tree while its InnerXml is rewritten,
            // unlike the old sibling objects.
            XmlNode parentNode = lastSibling.ParentNode;
            // Example: path "printers/printer" with no siblings and index 2 first creates
            // printers/printer, then appends two more printer elements to reach a count of 3.
            while (siblingIndex >= siblingCount)
            {
                string[] nodeNames = siblingXPath.Split('/');
                string nodeName = nodeNames[nodeNames.Length - 1];
                parentNode.InnerXml = parentNode.InnerXml + "<" + nodeName + "></" + nodeName + ">";
                siblingCount++;
            }
        }
    }
}
