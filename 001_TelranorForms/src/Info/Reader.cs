/*
 * Reads a form's XML from a string or a file into one XmlDocument and hands out its nodes and
 * typed attribute values. Callers find elements with GetNode, starting from the document when the
 * parent is null, and read each attribute through an overload picked by the type of the default
 * they pass. Every typed overload first fetches the raw text through the string overload, asking
 * it for null when the attribute is absent. It then leaves parsing, and the fall-back to the given
 * default, to a Conversion helper or to Guid.TryParse. Each overload has a Writer.SetAttribute
 * counterpart for the same type.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace Telranor.Forms.Info;

public class Reader
{
    /// <summary>
    /// Only FromString and FromFile fill this document; a Reader made with new holds an empty one,
    /// so GetNode with a null parent finds nothing there.
    /// </summary>
    private readonly XmlDocument _xmlDocument = new XmlDocument();

    public static Reader FromString(string xml)
    {
        var reader = new Reader();
        // Malformed XML makes LoadXml throw, and the exception reaches the caller; neither factory
        // catches it.
        reader._xmlDocument.LoadXml(xml);
        return reader;
    }

    public static Reader FromFile(string path)
    {
        var reader = new Reader();
        reader._xmlDocument.Load(path);
        return reader;
    }

    /// <summary>
    /// The first child of parent named name; a null parent looks at the document's root element.
    /// </summary>
    public XmlNode GetNode(string name, XmlNode parent)
    {
        return (parent ?? _xmlDocument).SelectSingleNode(name);
    }

    public string GetAttribute(XmlNode node, string name, string defaultValue)
    {
        // The lookup is by exact, case-sensitive name; a missing attribute gives null here, which
        // becomes defaultValue.
        XmlAttribute attribute = node.Attributes[name];
        return attribute == null ? defaultValue : attribute.Value;
    }

    public int GetAttribute(XmlNode node, string name, int defaultValue)
    {
        // A missing attribute is passed on as null, so the converter decides, with defaultValue,
        // what absent text gives.
        return Conversion.StringToInt(GetAttribute(node, name, null), defaultValue);
    }

    public double GetAttribute(XmlNode node, string name, double defaultValue)
    {
        return Conversion.StringToDouble(GetAttribute(node, name, null), defaultValue);
    }

    public bool GetAttribute(XmlNode node, string name, bool defaultValue)
    {
        return Conversion.StringToBool(GetAttribute(node, name, null), defaultValue);
    }

    public Guid GetAttribute(XmlNode node, string name, Guid defaultValue)
    {
        // TryParse fails on both null and unparsable text, so a missing or malformed Guid gives
        // defaultValue.
        return Guid.TryParse(GetAttribute(node, name, null), out Guid guid) ? guid : defaultValue;
    }

    public DateTime GetAttribute(XmlNode node, string name, DateTime defaultValue)
    {
        string text = GetAttribute(node, name, null);
        // Only a missing attribute gives defaultValue here; any text that is present goes to
        // UtcStringToLocalDateTime, which reverses the UTC text written by Writer.
        return text == null ? defaultValue : Conversion.UtcStringToLocalDateTime(text);
    }

    public Color GetAttribute(XmlNode node, string name, Color defaultValue)
    {
        return Conversion.HexCodeToColor(GetAttribute(node, name, null), defaultValue);
    }

    public HorizontalAlignment GetAttribute(XmlNode node, string name, HorizontalAlignment defaultValue)
    {
        return Conversion.StringToHorizontalAlignment(GetAttribute(node, name, null), defaultValue);
    }

    public VerticalAlignment GetAttribute(XmlNode node, string name, VerticalAlignment defaultValue)
    {
        return Conversion.StringToVerticalAlignment(GetAttribute(node, name, null), defaultValue);
    }

    public LineSlopes GetAttribute(XmlNode node, string name, LineSlopes defaultValue)
    {
        return Conversion.StringToLineSlope(GetAttribute(node, name, null), defaultValue);
    }

    public LineStyle.Types GetAttribute(XmlNode node, string name, LineStyle.Types defaultValue)
    {
        return Conversion.StringToLineStyle(GetAttribute(node, name, null), defaultValue);
    }

    public VisibilityModes GetAttribute(XmlNode node, string name, VisibilityModes defaultValue)
    {
        return Conversion.StringToVisibilityMode(GetAttribute(node, name, null), defaultValue);
    }

    public MobileKeyboard GetAttribute(XmlNode node, string name, MobileKeyboard defaultValue)
    {
        return Conversion.StringToMobileKeyboard(GetAttribute(node, name, null), defaultValue);
    }
}
