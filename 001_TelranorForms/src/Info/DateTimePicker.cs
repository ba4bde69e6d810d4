/*
 * Describes a date and time field on a form, keeping its value as text, and moves its properties
 * between XML and a live ContainerControl. The four methods share one order of paired GetX and
 * SetX helpers, and no method touches a vertical text alignment. ReadFromXml alone adds a step
 * that turns the default text into the current date and time. Because of that step, a value read
 * from XML can differ from what the node held.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace Telranor.Forms.Info;

#region Object model
public partial class DateTimePicker : Control
{
    /// <summary>
    /// Holds either the text supplied by the XML node or control, or the output of
    /// DateTime.Now.ToString() after the default substitution in ReadFromXml.
    /// </summary>
    public string Text { get; set; }
    public Font Font { get; set; }
    public HorizontalAlignment HorizontalTextAlignment { get; set; }
    public Color BackgroundColor { get; set; }
    public string LabelName { get; set; }

    public DateTimePicker()
    {
        Type = Types.DateTimePicker;
        XmlElementName = DATE_TIME_PICKER_ELEMENT_NAME;
    }
}
#endregion

#region Xml
public partial class DateTimePicker
{
    public override void ReadFromXml(Reader xmlReader, XmlNode node)
    {
        // Stored before any getter runs, so a helper below that consults the inherited reader
        // field sees this call's reader.
        _xmlReader = xmlReader;

        Name = GetName(node);
        Position = GetPosition(node);
        TabOrder = GetTabOrder(node);
        MobileOrder = GetMobileOrder(node);
        ZIndex = GetZIndex(node);
        IsReadOnly = GetIsReadOnly(node);
        IsRequired = GetIsRequired(node);
        Angle = GetAngle(node);
        Text = GetText(node);

        // When GetText returns exactly Defaults.TEXT, the current local date and time, formatted
        // for the current culture, replace it. Example: a node whose text equals Defaults.TEXT
        // yields the moment of reading as a string. WriteToXml then passes that string to SetText,
        // so the substitution does not repeat on a later read. ReadFromControl has no such step.
        if (Text == Defaults.TEXT)
        {
            Text = DateTime.Now.ToString();
        }

        Font = GetFont(node);
        HorizontalTextAlignment = GetHorizontalTextAlignment(node);
        BackgroundColor = GetBackgroundColor(node);
        LabelName = GetLabelName(node);
        VisibilityExpression = GetVisibilityExpression(node);
    }

    public override void ReadFromControl(ContainerControl control)
    {
        Name = GetName(control);
        Position = GetPosition(control);
        TabOrder = GetTabOrder(control);
        MobileOrder = GetMobileOrder(control);
        ZIndex = GetZIndex(control);
        IsReadOnly = GetIsReadOnly(control);
        IsRequired = GetIsRequired(control);
        Angle = GetAngle(control);
        Text = GetText(control);
        Font = GetFont(control);
        HorizontalTextAlignment = GetHorizontalTextAlignment(control);
        BackgroundColor = GetBackgroundColor(control);
        LabelName = GetLabelName(control);
        VisibilityExpression = GetVisibilityExpression(control);
    }

    public override void WriteToXml(Writer xmlWriter, XmlNode node)
    {
        // Stored before any setter runs, mirroring ReadFromXml.
        _xmlWriter = xmlWriter;

        SetName(node, Name);
        SetPosition(node, Position);
        SetTabOrder(node, TabOrder);
        SetMobileOrder(node, MobileOrder);
        SetZIndex(node, ZIndex);
        SetIsReadOnly(node, IsReadOnly);
        SetIsRequired(node, IsRequired);
        SetAngle(node, Angle);
        SetText(node, Text);
        SetFont(node, Font);
        SetHorizontalTextAlignment(node, HorizontalTextAlignment);
        SetBackgroundColor(node, BackgroundColor);
        SetLabelName(node, LabelName);
        SetVisibilityExpression(node, VisibilityExpression);
    }
}
#endregion

#region Printing
public partial class DateTimePicker
{
    public override void ApplyToControl(ContainerControl control)
    {
        SetName(control, Name);
        SetPosition(control, Position);
        SetTabOrder(control, TabOrder);
        SetMobileOrder(control, MobileOrder);
        SetZIndex(control, ZIndex);
        SetIsReadOnly(control, IsReadOnly);
        SetIsRequired(control, IsRequired);
        SetAngle(control, Angle);
        SetText(control, Text);
        SetFont(control, Font);
        SetHorizontalTextAlignment(control, HorizontalTextAlignment);
        SetBackgroundColor(control, BackgroundColor);
        SetLabelName(control, LabelName);
        SetVisibilityExpression(control, VisibilityExpression);
    }
}
#endregion
