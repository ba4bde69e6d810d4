using System;
using System.Collections.Generic;
using System.Xml;

namespace Telranor.Forms.Info;

/// <summary>
/// One filled-out copy of a template: the template revision it was filled on, the key values it was opened
/// with and the save events. Id is the MySQL row id and is not written to XML.
/// </summary>
public class Data
{
    public const string ELEMENT_NAME = "Data";

    public int Id { get; set; }
    public Guid Guid { get; set; }
    public int TemplateRevision { get; set; } = Defaults.TEMPLATE_REVISION;
    public string KeyValueString { get; set; }
    public List<SaveEvent> SaveEvents { get; set; } = new List<SaveEvent>();

    public void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        Guid = xmlReader.GetAttribute(node, "Guid", Guid.Empty);
        TemplateRevision = xmlReader.GetAttribute(node, "TemplateRevision", Defaults.TEMPLATE_REVISION);
        KeyValueString = xmlReader.GetAttribute(node, "KeyValues", null);

        SaveEvents = new List<SaveEvent>();
        foreach (XmlNode saveEventNode in node.SelectNodes(SaveEvent.ELEMENT_NAME))
        {
            var saveEvent = new SaveEvent();
            saveEvent.ReadFromXml(xmlReader, saveEventNode);
            SaveEvents.Add(saveEvent);
        }
    }

    public void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        xmlWriter.SetAttribute(node, "Guid", Guid);
        xmlWriter.SetAttribute(node, "TemplateRevision", TemplateRevision);
        if (KeyValueString != null)
        {
            xmlWriter.SetAttribute(node, "KeyValues", KeyValueString);
        }

        foreach (SaveEvent saveEvent in SaveEvents)
        {
            saveEvent.WriteToXml(xmlWriter, xmlWriter.AddChildNode(SaveEvent.ELEMENT_NAME, node));
        }
    }
}
