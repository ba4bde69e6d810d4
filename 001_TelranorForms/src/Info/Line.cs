/*
 * Describes a drawn line on a form by thickness, color, style type and slope, and moves these
 * between XML and a live ContainerControl. It uses line-specific helpers such as GetLineThickness
 * and SetLineColor rather than the font and text helpers of the other controls. It has no angle,
 * mobile order or tab order. The four methods handle the same eight values in the same order.
 */
using System.Windows.Media;
using System.Xml;

namespace Telranor.Forms.Info;

#region Object model
public partial class Line : Control
{
    public double Thickness { get; set; }
    public Color Color { get; set; }
    public LineStyle.Types StyleType { get; set; }

    /// <summary>
    /// Passed through unchanged by GetLineSlope and SetLineSlope in every method.
    /// </summary>
    public LineSlopes LineSlope { get; set; }

    public Line()
    {
        Type = Types.Line;
        XmlElementName = LINE_ELEMENT_NAME;
    }
}
#endregion

#region Xml
public partial class Line
{
    public override void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        // Stored before any getter runs, so a helper below that consults the inherited reader
        // field sees this call's reader.
        _xmlReader = xmlReader;

        Name = GetName(node);
        Position = GetPosition(node);
        ZIndex = GetZIndex(node);
        Thickness = GetLineThickness(node);
        Color = GetLineColor(node);
        StyleType = GetLineStyleType(node);
        LineSlope = GetLineSlope(node);
        VisibilityExpression = GetVisibilityExpression(node);
    }

    public override void ReadFromControl(ContainerControl control)
    {
        Name = GetName(control);
        Position = GetPosition(control);
        ZIndex = GetZIndex(control);
        Thickness = GetLineThickness(control);
        Color = GetLineColor(control);
        StyleType = GetLineStyleType(control);
        LineSlope = GetLineSlope(control);
        VisibilityExpression = GetVisibilityExpression(control);
    }

    public override void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        // Stored before any setter runs, mirroring ReadFromXml.
        _xmlWriter = xmlWriter;

        SetName(node, Name);
        SetPosition(node, Position);
        SetZIndex(node, ZIndex);
        SetLineThickness(node, Thickness);
        SetLineColor(node, Color);
        SetLineStyleType(node, StyleType);
        SetLineSlope(node, LineSlope);
        SetVisibilityExpression(node, VisibilityExpression);
    }
}
#endregion

#region Printing
public partial class Line
{
    /// <summary>
    /// Applies the same eight values WriteToXml writes, in the same order.
    /// </summary>
    public override void ApplyToControl(ContainerControl control)
    {
        SetName(control, Name);
        SetPosition(control, Position);
        SetZIndex(control, ZIndex);
        SetLineThickness(control, Thickness);
        SetLineColor(control, Color);
        SetLineStyleType(control, StyleType);
        SetLineSlope(control, LineSlope);
        SetVisibilityExpression(control, VisibilityExpression);
    }
}
#endregion
