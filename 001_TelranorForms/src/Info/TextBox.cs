using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace Telranor.Forms.Info;

#region Object model

public partial class TextBox : Control
{
    public string Text { get; set; }
    public Font Font { get; set; }
    public HorizontalAlignment HorizontalTextAlignment { get; set; }
    public VerticalAlignment VerticalTextAlignment { get; set; }
    public Color BackgroundColor { get; set; }
    public string LabelName { get; set; }
    public MobileKeyboard MobileKeyboard { get; set; }

    public TextBox()
    {
        Type = Types.TextBox;
        XmlElementName = TEXT_BOX_ELEMENT_NAME;
    }
}

#endregion

#region Xml
public partial class TextBox
{
    public override void ReadFromXml(Reader xmlReader, XmlNode node)
    {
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
        Font = GetFont(node);
        HorizontalTextAlignment = GetHorizontalTextAlignment(node);
        VerticalTextAlignment = GetVerticalTextAlignment(node);
        BackgroundColor = GetBackgroundColor(node);
        LabelName = GetLabelName(node);
        MobileKeyboard = GetMobileKeyboard(node);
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
        VerticalTextAlignment = GetVerticalTextAlignment(control);
        BackgroundColor = GetBackgroundColor(control);
        LabelName = GetLabelName(control);
        MobileKeyboard = GetMobileKeyboard(control);
        VisibilityExpression = GetVisibilityExpression(control);
    }

    public override void WriteToXml(Writer xmlWriter, XmlNode node)
    {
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
        SetVerticalTextAlignment(node, VerticalTextAlignment);
        SetBackgroundColor(node, BackgroundColor);
        SetLabelName(node, LabelName);
        SetMobileKeyboard(node, MobileKeyboard);
        SetVisibilityExpression(node, VisibilityExpression);
    }
}
#endregion

#region Printing
public partial class TextBox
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
        SetVerticalTextAlignment(control, VerticalTextAlignment);
        SetBackgroundColor(control, BackgroundColor);
        SetLabelName(control, LabelName);
        SetMobileKeyboard(control, MobileKeyboard);
        SetVisibilityExpression(control, VisibilityExpression);
    }
}
#endregion
