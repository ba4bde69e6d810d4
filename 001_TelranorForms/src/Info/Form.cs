using System.Xml;

namespace Telranor.Forms.Info;

/// <summary>
/// A form file: a Form root element holding a Template element (the pages) and, in a .gdf, a Data element
/// (the save events). The database managers store root and template alone as the template XML.
/// Assign _xmlReader or _xmlWriter before the Read or Save calls; SaveRootToXml comes first.
/// </summary>
public class Form
{
    public const string ROOT_ELEMENT_NAME = "Form";

    public Reader _xmlReader;
    public Writer _xmlWriter;

    private XmlNode _rootNode;

    public int Version { get; set; } = Defaults.FORM_VERSION;
    public Template Template { get; set; }
    public Data Data { get; set; }

    public Form()
    {
        Template = new Template();
        Data = new Data();
    }

    public void ReadRootFromXml()
    {
        _rootNode = _xmlReader.GetNode(ROOT_ELEMENT_NAME, null);
        Version = _xmlReader.GetAttribute(_rootNode, "Version", Defaults.FORM_VERSION);
    }

    public void ReadTemplateFromXml()
    {
        Template.ReadFromXml(_xmlReader, _xmlReader.GetNode(Template.ELEMENT_NAME, _rootNode));
    }

    /// <summary>
    /// A template file has no Data element: the data is left as it is.
    /// </summary>
    public void ReadDataFromXml()
    {
        XmlNode dataNode = _xmlReader.GetNode(Data.ELEMENT_NAME, _rootNode);
        if (dataNode != null)
        {
            Data.ReadFromXml(_xmlReader, dataNode);
        }
    }

    public void SaveRootToXml()
    {
        _rootNode = _xmlWriter.AddChildNode(ROOT_ELEMENT_NAME, null);
        _xmlWriter.SetAttribute(_rootNode, "Version", Version);
    }

    public void SaveTemplateToXml()
    {
        Template.WriteToXml(_xmlWriter, _xmlWriter.AddChildNode(Template.ELEMENT_NAME, _rootNode));
    }

    public void SaveDataToXml()
    {
        Data.WriteToXml(_xmlWriter, _xmlWriter.AddChildNode(Data.ELEMENT_NAME, _rootNode));
    }
}
