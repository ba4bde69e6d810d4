/*
 * Holds a designed form's identity, revision, name, author, creation time and pages. It copies
 * them to and from one XML element whose Page children each read and write themselves.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Telranor.Forms.Info;

/// <summary>
/// The form as designed: its identity and its pages. Id is the MySQL row id and is not written to XML.
/// </summary>
public class Template
{
    public const string ELEMENT_NAME = "Template";

    public int Id { get; set; }
    public Guid Guid { get; set; }
    public int Revision { get; set; } = Defaults.TEMPLATE_REVISION;
    public string FormName { get; set; } = Defaults.FORM_NAME;
    public string Author { get; set; } = "";
    public DateTime DateCreated { get; set; }
    public List<Page> Pages { get; set; } = new List<Page>();

    public void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        // Each missing attribute falls back to its default. A missing DateCreated becomes the
        // local time at the moment of reading, so reading the same file twice can give different
        // values.
        Guid = xmlReader.GetAttribute(node, "Guid", Guid.Empty);
        Revision = xmlReader.GetAttribute(node, "Revision", Defaults.TEMPLATE_REVISION);
        FormName = xmlReader.GetAttribute(node, "FormName", Defaults.FORM_NAME);
        Author = xmlReader.GetAttribute(node, "Author", "");
        DateCreated = xmlReader.GetAttribute(node, "DateCreated", DateTime.Now);

        // A fresh list replaces any earlier pages, so reading into a used Template does not append
        // to them; pages keep the order of their Page elements.
        Pages = new List<Page>();
        foreach (XmlNode pageNode in node.SelectNodes(Page.ELEMENT_NAME))
        {
            var page = new Page();
            page.ReadFromXml(xmlReader, pageNode);
            Pages.Add(page);
        }
    }

    public void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        xmlWriter.SetAttribute(node, "Guid", Guid);
        xmlWriter.SetAttribute(node, "Revision", Revision);
        xmlWriter.SetAttribute(node, "FormName", FormName);
        xmlWriter.SetAttribute(node, "Author", Author);
        // The Writer stores this as UTC text, and the Reader turns that text back into local time.
        xmlWriter.SetAttribute(node, "DateCreated", DateCreated);

        // Each page gets its own new Page child element, appended in list order, which is the
        // order ReadFromXml restores.
        foreach (Page page in Pages)
        {
            page.WriteToXml(xmlWriter, xmlWriter.AddChildNode(Page.ELEMENT_NAME, node));
        }
    }
}
