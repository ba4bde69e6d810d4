using System;
using System.Collections.Generic;
using System.Xml;

namespace Telranor.Forms.Info;

/// <summary>
/// One save of a filled-out form: who saved it, when, and the values of its fields at that time.
/// </summary>
public class SaveEvent
{
    public const string ELEMENT_NAME = "SaveEvent";

    public Guid Guid { get; set; }
    public string Author { get; set; }
    public DateTime Time { get; set; }
    public List<Field> Fields { get; set; } = new List<Field>();

    /// <summary>
    /// Gives each field's values to the form's item of the same name.
    /// </summary>
    public void ApplyToControl(FormControl form)
    {
        foreach (Field field in Fields)
        {
            ContainerControl container = form.GetContainerByName(field.Name);
            if (container != null)
            {
                container.FieldValues = field.Values;
            }
        }
    }

    public void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        Guid = xmlReader.GetAttribute(node, "Guid", Guid.Empty);
        Author = xmlReader.GetAttribute(node, "Author", "");
        Time = xmlReader.GetAttribute(node, "Time", DateTime.Now);

        Fields = new List<Field>();
        foreach (XmlNode fieldNode in node.SelectNodes(Field.ELEMENT_NAME))
        {
            var field = new Field();
            field.ReadFromXml(xmlReader, fieldNode);
            Fields.Add(field);
        }
    }

    public void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        xmlWriter.SetAttribute(node, "Guid", Guid);
        xmlWriter.SetAttribute(node, "Author", Author);
        xmlWriter.SetAttribute(node, "Time", Time);

        foreach (Field field in Fields)
        {
            field.WriteToXml(xmlWriter, xmlWriter.AddChildNode(Field.ELEMENT_NAME, node));
        }
    }
}
