/*
 * Describes a picture on a form by a file path and moves it between XML and a ContainerControl. It
 * has no tab order, read-only flag, font or colors. Reading from XML takes the stored path and
 * then replaces it with the result of ExtractImageToFile. Writing emits both the path and image
 * data derived from it.
 */
using System.Xml;

namespace Telranor.Forms.Info;

#region Object model
public partial class Image : Control
{
    public string Path { get; set; }

    public Image()
    {
        Type = Types.Image;
        XmlElementName = IMAGE_ELEMENT_NAME;
    }
}
#endregion

#region Xml
public partial class Image
{
    public override void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        // Stored before any getter runs, so a helper below that consults the inherited reader
        // field sees this call's reader.
        _xmlReader = xmlReader;

        Name = GetName(node);
        Position = GetPosition(node);
        MobileOrder = GetMobileOrder(node);
        ZIndex = GetZIndex(node);
        Angle = GetAngle(node);
        Path = GetImagePath(node);
        // Path is reassigned, so code after this line sees the value ExtractImageToFile returns
        // rather than the path stored in the node.
        Path = ExtractImageToFile(node, Path);
        VisibilityExpression = GetVisibilityExpression(node);
    }

    public override void ReadFromControl(ContainerControl control)
    {
        Name = GetName(control);
        Position = GetPosition(control);
        MobileOrder = GetMobileOrder(control);
        ZIndex = GetZIndex(control);
        Angle = GetAngle(control);
        Path = GetImagePath(control);
        VisibilityExpression = GetVisibilityExpression(control);
    }

    public override void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        _xmlWriter = xmlWriter;

        SetName(node, Name);
        SetPosition(node, Position);
        SetMobileOrder(node, MobileOrder);
        SetZIndex(node, ZIndex);
        SetAngle(node, Angle);
        SetImagePath(node, Path);
        SetImageData(node, Path);
        SetVisibilityExpression(node, VisibilityExpression);
    }
}
#endregion

#region Printing
public partial class Image
{
    public override void ApplyToControl(ContainerControl control)
    {
        SetName(control, Name);
        // Here the image path is applied right after the name and before the position, unlike the
        // order in the other three methods.
        SetImagePath(control, Path);
        SetPosition(control, Position);
        SetMobileOrder(control, MobileOrder);
        SetZIndex(control, ZIndex);
        SetAngle(control, Angle);
        SetVisibilityExpression(control, VisibilityExpression);
    }
}
#endregion
