/*
 * Holds one template page: its size and its items, which are read from and written to a Page
 * element with one child element per item, in list order.
 */
using System.Collections.Generic;
using System.Xml;

namespace Telranor.Forms.Info;

public class Page
{
    public const string ELEMENT_NAME = "Page";

    public List<Control> Controls { get; set; } = new List<Control>();
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// Only the size is taken from the PageControl; Controls is left unchanged.
    /// </summary>
    public void ReadFromControl(PageControl page)
    {
        Width = page.Width;
        Height = page.Height;
    }

    /// <summary>
    /// Each child element names its item; elements no item is named by are skipped.
    /// </summary>
    public void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        // A missing attribute falls back to the default 768 by 1008 page.
        Width = xmlReader.GetAttribute(node, "Width", Defaults.PAGE_WIDTH);
        Height = xmlReader.GetAttribute(node, "Height", Defaults.PAGE_HEIGHT);

        foreach (XmlNode controlNode in node.ChildNodes)
        {
            Control control = Control.CreateFromXml(controlNode);
            if (control != null)
            {
                control.ReadFromXml(xmlReader, controlNode);
                // Items are appended rather than replacing the list, so reading twice into the
                // same Page lists every item twice.
                Controls.Add(control);
            }
        }
    }

    public void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        xmlWriter.SetAttribute(node, "Width", Width);
        xmlWriter.SetAttribute(node, "Height", Height);

        foreach (Control control in Controls)
        {
            // Items are written in list order, so reading the file back gives them in the same
            // order.
            XmlNode controlNode = xmlWriter.AddChildNode(control.XmlElementName, node);
            control.WriteToXml(xmlWriter, controlNode);
        }
    }
}
