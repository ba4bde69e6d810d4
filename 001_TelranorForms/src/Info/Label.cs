/*
 * Describes a static text label on a form and moves its properties between XML and a live
 * ContainerControl. It carries text, font, both alignments, background color and an IsTitle flag.
 * It has no tab order, read-only or required state. Among these controls it is the only one that
 * also reads and writes a VisibilityMode next to the visibility expression. The four methods keep
 * one shared order of paired GetX and SetX helpers.
 */
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace Telranor.Forms.Info;

#region Object model
public partial class Label : Control
{
    public string Text { get; set; }
    public Font Font { get; set; }
    public HorizontalAlignment HorizontalTextAlignment { get; set; }
    public VerticalAlignment VerticalTextAlignment { get; set; }
    public Color BackgroundColor { get; set; }
    /// <summary>
    /// Read and written by GetIsTitle and SetIsTitle like any other flag; this class gives it no
    /// further meaning.
    /// </summary>
    public bool IsTitle { get; set; }

    public Label()
    {
        Type = Types.Label;
        XmlElementName = LABEL_ELEMENT_NAME;
    }
}
#endregion

#region Xml
public partial class Label
{
    public override void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        // Stored before any getter runs, so a helper below that consults the inherited reader
        // field sees this call's reader.
        _xmlReader = xmlReader;

        Name = GetName(node);
        Position = GetPosition(node);
        MobileOrder = GetMobileOrder(node);
        // VisibilityMode sits between MobileOrder and ZIndex in all four methods.
        VisibilityMode = GetVisibilityMode(node);
        ZIndex = GetZIndex(node);
        Angle = GetAngle(node);
        Text = GetText(node);
        Font = GetFont(node);
        HorizontalTextAlignment = GetHorizontalTextAlignment(node);
        VerticalTextAlignment = GetVerticalTextAlignment(node);
        BackgroundColor = GetBackgroundColor(node);
        IsTitle = GetIsTitle(node);
        VisibilityExpression = GetVisibilityExpression(node);
    }

    public override void ReadFromControl(ContainerControl control)
    {
        Name = GetName(control);
        Position = GetPosition(control);
        MobileOrder = GetMobileOrder(control);
        VisibilityMode = GetVisibilityMode(control);
        ZIndex = GetZIndex(control);
        Angle = GetAngle(control);
        Text = GetText(control);
        Font = GetFont(control);
        HorizontalTextAlignment = GetHorizontalTextAlignment(control);
        VerticalTextAlignment = GetVerticalTextAlignment(control);
        BackgroundColor = GetBackgroundColor(control);
        IsTitle = GetIsTitle(control);
        VisibilityExpression = GetVisibilityExpression(control);
    }

    public override void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        // Stored before any setter runs, mirroring ReadFromXml.
        _xmlWriter = xmlWriter;

        SetName(node, Name);
        SetPosition(node, Position);
        SetMobileOrder(node, MobileOrder);
        SetVisibilityMode(node, VisibilityMode);
        SetZIndex(node, ZIndex);
        SetAngle(node, Angle);
        SetText(node, Text);
        SetFont(node, Font);
        SetHorizontalTextAlignment(node, HorizontalTextAlignment);
        SetVerticalTextAlignment(node, VerticalTextAlignment);
        SetBackgroundColor(node, BackgroundColor);
        SetIsTitle(node, IsTitle);
        SetVisibilityExpression(node, VisibilityExpression);
    }
}
#endregion

#region Printing
public partial class Label
{
    /// <summary>
    /// No tab order or read-only state is pushed to the control, matching what the read methods
    /// collect.
    /// </summary>
    public override void ApplyToControl(ContainerControl control)
    {
        SetName(control, Name);
        SetPosition(control, Position);
        SetMobileOrder(control, MobileOrder);
        SetVisibilityMode(control, VisibilityMode);
        SetZIndex(control, ZIndex);
        SetAngle(control, Angle);
        SetText(control, Text);
        SetFont(control, Font);
        SetHorizontalTextAlignment(control, HorizontalTextAlignment);
        SetVerticalTextAlignment(control, VerticalTextAlignment);
        SetBackgroundColor(control, BackgroundColor);
        SetIsTitle(control, IsTitle);
        SetVisibilityExpression(control, VisibilityExpression);
    }
}
#endregion
