using System.Windows.Media;
using System.Xml;

namespace Telranor.Forms.Info
{
  public class Rectangle : Control
  {
    public double LineThickness { get; set; }
    public Color LineColor { get; set; }
    public LineStyle.Types LineStyleType { get; set; }
    public double CornerRadius { get; set; }
    public Color BackgroundColor { get; set; }

    public Rectangle()
    {
      Type = Types.Rectangle;
      XmlElementName = RECTANGLE_ELEMENT_NAME;
    }

    /// <summary>
    ///   Populate parameters from control data in a xml file.
    ///   The xml file is not loaded by this function and must be loaded before calling this function.
    /// </summary>
    /// <param name="xmlReader">Reader object with pre-loaded xml file</param>
    /// <param name="node">Xml attributes for this control</param>
    public override void ReadFromXml(Reader xmlReader, XmlNode node)
    {
      _xmlReader = xmlReader;
      Name = GetName(node);
      Position = GetPosition(node);
      ZIndex = GetZIndex(node);
      Angle = GetAngle(node);
      LineThickness = GetLineThickness(node);
      LineColor = GetLineColor(node);
      LineStyleType = GetLineStyleType(node);
      CornerRadius = GetCornerRadius(node);
      BackgroundColor = GetBackgroundColor(node);
      VisibilityExpression = GetVisibilityExpression(node);
    }

    /// <summary>
    ///   Populate parameters from control
    /// </summary>
    /// <param name="control">Control to read</param>
    public override void ReadFromControl(ContainerControl control)
    {
      Name = GetName(control);
      Position = GetPosition(control);
      ZIndex = GetZIndex(control);
      Angle = GetAngle(control);
      LineThickness = GetLineThickness(control);
      LineColor = GetLineColor(control);
      LineStyleType = GetLineStyleType(control);
      CornerRadius = GetCornerRadius(control);
      BackgroundColor = GetBackgroundColor(control);
      VisibilityExpression = GetVisibilityExpression(control);
    }

    /// <summary>
    ///   Write current data to the xml file
    /// </summary>
    /// <param name="xmlWriter">Handle to Writer object</param>
    /// <param name="node">Xml attributes for this control</param>
    public override void WriteToXml(Writer xmlWriter, XmlNode node)
    {
      _xmlWriter = xmlWriter;
      SetName(node, Name);
      SetPosition(node, Position);
      SetZIndex(node, ZIndex);
      SetAngle(node, Angle);
      SetLineThickness(node, LineThickness);
      SetLineColor(node, LineColor);
      SetLineStyleType(node, LineStyleType);
      SetCornerRadius(node, CornerRadius);
      SetBackgroundColor(node, BackgroundColor);
      SetVisibilityExpression(node, VisibilityExpression);
    }

    /// <summary>
    ///   Apply control data to control.
    /// </summary>
    /// <param name="control">Control to apply to</param>
    public override void ApplyToControl(ContainerControl control)
    {
      SetName(control, Name);
      SetPosition(control, Position);
      SetZIndex(control, ZIndex);
      SetAngle(control, Angle);
      SetLineThickness(control, LineThickness);
      SetLineColor(control, LineColor);
      SetLineStyleType(control, LineStyleType);
      SetCornerRadius(control, CornerRadius);
      SetBackgroundColor(control, BackgroundColor);
      SetVisibilityExpression(control, VisibilityExpression);
    }
  }
}
