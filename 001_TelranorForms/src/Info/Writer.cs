/*
 * Builds an XML document in memory, starting with a UTF-8 declaration, and hands it out as a
 * string or saves it to a file. Callers create elements with AddChildNode, and the first element
 * added with a null parent becomes the root. They fill elements through typed SetAttribute
 * overloads, and each overload turns its value into text and ends in the string overload. Each
 * overload has a Reader.GetAttribute counterpart for the same type.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace Telranor.Forms.Info;

public class Writer
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private readonly XmlDocument _xmlDocument = new XmlDocument();

    public Writer()
    {
        // The declaration must be the document's first node, so it is appended in the constructor
        // before any root element can exist.
        XmlDeclaration xmlDeclaration = _xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
        _xmlDocument.AppendChild(xmlDeclaration);
    }

    public string GetString()
    {
        // OuterXml includes the declaration and has no indentation or line breaks.
        return _xmlDocument.OuterXml;
    }

    /// <summary>
    /// Any failure, such as a missing folder or denied access, is logged and reported as false
    /// rather than thrown.
    /// </summary>
    public bool SaveFile(string path)
    {
        try
        {
            _xmlDocument.Save(path);
            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Could not save form file " + path);
            return false;
        }
    }

    /// <summary>
    /// Adds an element named name to parent; a null parent makes it the document's root element.
    /// </summary>
    public XmlNode AddChildNode(string name, XmlNode parent)
    {
        XmlElement node = _xmlDocument.CreateElement(name);
        (parent ?? _xmlDocument).AppendChild(node);
        return node;
    }

    public void SetAttribute(XmlNode node, string name, string value)
    {
        XmlAttribute attribute = _xmlDocument.CreateAttribute(name);
        attribute.Value = value;
        // If the node already has an attribute of this name, Append replaces it, so setting a name
        // twice keeps the last value.
        node.Attributes.Append(attribute);
    }

    public void SetAttribute(XmlNode node, string name, int value)
    {
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, double value)
    {
        // ToString formats with the current culture, so 1.5 becomes "1,5" under a culture that
        // uses a decimal comma.
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, bool value)
    {
        // Writes "True" or "False".
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, Guid value)
    {
        SetAttribute(node, name, Conversion.GuidToString(value));
    }

    public void SetAttribute(XmlNode node, string name, DateTime value)
    {
        SetAttribute(node, name, Conversion.LocalDateTimeToUtcString(value));
    }

    public void SetAttribute(XmlNode node, string name, Color value)
    {
        SetAttribute(node, name, Conversion.ColorToHexCode(value));
    }

    public void SetAttribute(XmlNode node, string name, HorizontalAlignment value)
    {
        // Enum values are written by name, so HorizontalAlignment.Center becomes "Center".
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, VerticalAlignment value)
    {
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, LineSlopes value)
    {
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, LineStyle.Types value)
    {
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, VisibilityModes value)
    {
        SetAttribute(node, name, value.ToString());
    }

    public void SetAttribute(XmlNode node, string name, MobileKeyboard value)
    {
        SetAttribute(node, name, Conversion.MobileKeyboardToString(value));
    }
}
