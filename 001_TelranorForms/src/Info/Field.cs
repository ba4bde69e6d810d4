using System.Collections.Generic;
using System.Xml;

namespace Telranor.Forms.Info;

/// <summary>
/// The values an item held at a save event, one Value element each (a list box can hold several).
/// Id is the MySQL row id and is not written to XML.
/// </summary>
public class Field
{
    public const string ELEMENT_NAME = "Field";
    public const string VALUE_ELEMENT_NAME = "Value";

    public int Id { get; set; }
    public string Name { get; set; }
    public List<string> Values { get; set; } = new List<string>();

    public void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        Name = xmlReader.GetAttribute(node, "Name", "");

        Values = new List<string>();
        foreach (XmlNode valueNode in node.SelectNodes(VALUE_ELEMENT_NAME))
        {
            Values.Add(valueNode.InnerText);
        }
    }

    public void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        xmlWriter.SetAttribute(node, "Name", Name);

        foreach (string value in Values)
        {
            xmlWriter.AddChildNode(VALUE_ELEMENT_NAME, node).InnerText = value;
        }
    }
}
