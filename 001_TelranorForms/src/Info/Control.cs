/*
 * Describes one form control as plain data and converts its settings in both directions between an
 * XML element and a live ContainerControl. A caller first gets the matching derived instance from
 * CreateFromXml, chosen by element name, or from CreateFromContainer, chosen by container type,
 * and then calls one of the four virtual read, write or apply methods, which are empty here and
 * can be overridden. The protected Get and Set pairs below are available to such overrides, each
 * with one overload for an XmlNode and one for a ContainerControl. All XML helpers go through the
 * shared _xmlReader and _xmlWriter fields, which must be assigned before any of them runs. Most
 * XML setters leave an attribute out when its value equals the matching Defaults constant, and the
 * paired getter passes that same constant when reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Path = System.IO.Path;

namespace Telranor.Forms.Info {

   /// <summary>
   /// Base for the per-control descriptions: its properties hold settings common to every control
   /// (identity, placement, ordering, access and visibility), while type-specific values such as
   /// fonts, lines, items and images move through the protected helpers.
   /// </summary>
   public class Control {

      //
      // XML element names
      //
      public const string CHECK_BOX_ELEMENT_NAME     = "CheckBox";
      public const string COMBO_BOX_ELEMENT_NAME     = "ComboBox";
      /// <summary>
      /// ComboBoxItem and ListBoxItem do not name control types; they name the child elements that
      /// GetComboBoxItems and GetListBoxItems select beneath a combo box or list box element, and
      /// neither factory matches them.
      /// </summary>
      public const string COMBO_BOX_ITEM_ELEMENT_NAME  = "ComboBoxItem";
      public const string DATE_TIME_PICKER_ELEMENT_NAME  = "DateTimePicker";
      public const string EDIT_BOX_ELEMENT_NAME      = "EditBox";
      public const string IMAGE_ELEMENT_NAME         = "Image";
      public const string LABEL_ELEMENT_NAME         = "Label";
      public const string LINE_ELEMENT_NAME          = "Line";
      public const string LIST_BOX_ELEMENT_NAME      = "ListBox";
      public const string LIST_BOX_ITEM_ELEMENT_NAME   = "ListBoxItem";
      public const string RADIO_BUTTON_ELEMENT_NAME  = "RadioButton";
      public const string RECTANGLE_ELEMENT_NAME     = "Rectangle";
      /// <summary>
      /// Separator has an element name here and a member in Types, but CreateFromXml has no case
      /// for it, so a Separator element reaches the default branch and yields null.
      /// </summary>
      public const string SEPARATOR_ELEMENT_NAME     = "Separator";
      public const string TEXT_BOX_ELEMENT_NAME      = "TextBox";


      //
      // Variables
      //
      #region properties

      public Types Type { get; set; }

      /// <summary>
      /// Nothing in this class reads or sets XmlElementName; CreateFromXml dispatches on node.Name,
      /// not on this property.
      /// </summary>
      public string XmlElementName { get; set; }

      public string Name { get; set; }

      /// <summary>
      /// Position groups Top, Left, Width and Height; GetPosition and SetPosition move all four
      /// together in either direction.
      /// </summary>
      public Position Position { get; set; }

      public int TabOrder { get; set; }

      public int MobileOrder { get; set; }

      public int ZIndex { get; set; } 

      public bool IsReadOnly { get; set; }

      public bool IsRequired { get; set; }

      /// <summary>
      /// Whole degrees held as an int; the XML side writes it only when it differs from
      /// Defaults.ANGLE.
      /// </summary>
      public int Angle { get; set; }

      public VisibilityModes VisibilityMode { get; set; }

      /// <summary>
      /// Kept in XML under the attribute name IsVisible rather than VisibilityExpression, the same
      /// attribute name used for item visibility in the combo and list box readers.
      /// </summary>
      public string VisibilityExpression { get; set; }

      #endregion

      /// <summary>
      /// Shared by every XML getter below and by ExtractImageToFile. No code in this class assigns
      /// it, so it must be set before a helper such as GetAngle(XmlNode) runs, or that call throws
      /// NullReferenceException.
      /// </summary>
      protected Reader _xmlReader;

      /// <summary>
      /// Shared by every XML setter, by SetImageData and by both item writers; like _xmlReader it
      /// is not assigned here and must be set before any of them runs.
      /// </summary>
      protected Writer _xmlWriter;

      //
      // Methods
      //
      #region public methods

      public virtual void ReadFromXml(Reader xmlReader, XmlNode node) {}

      /// <summary>
      /// These virtual methods have empty bodies, so calling them on an instance that does not
      /// override them changes nothing. ReadFromControl and ApplyToControl take a ContainerControl
      /// and line up with the container-side Get and Set overloads, while ReadFromXml and
      /// WriteToXml line up with the XmlNode overloads.
      /// </summary>
      public virtual void ReadFromControl(ContainerControl container) {}

      public virtual void WriteToXml(Writer xmlWriter, XmlNode node) {}

      public virtual void ApplyToControl(ContainerControl container) {}

      /// <summary>
      /// Picks the derived type from the container's Type. It returns a fresh, unconfigured
      /// instance, so ReadFromControl still has to be called to copy any values across.
      /// </summary>
      public static Control CreateFromContainer(ContainerControl container) {
         switch (container.Type) {
            case ContainerControl.Types.CheckBox:
               return new CheckBox();
            case ContainerControl.Types.ComboBox:
               return new ComboBox();
            case ContainerControl.Types.DateTimePicker:
               return new DateTimePicker();
            case ContainerControl.Types.EditBox:
               return new EditBox();
            case ContainerControl.Types.Image:
               return new Image();
            case ContainerControl.Types.Label:
               return new Label();
            case ContainerControl.Types.Line:
               return new Line();
            case ContainerControl.Types.ListBox:
               return new ListBox();
            case ContainerControl.Types.RadioButton:
               return new RadioButton();
            case ContainerControl.Types.Rectangle:
               return new Rectangle();
            case ContainerControl.Types.TextBox:
               return new TextBox();
            // Any container type without a case above lands here, so callers must be ready for a
            // null result.
            default:
               return null;
         }
      }//CreateFromContainer

      /// <summary>
      /// Maps an element's tag to a fresh derived instance without reading any attributes;
      /// ReadFromXml must be called afterwards to fill it in.
      /// </summary>
      public static Control CreateFromXml(XmlNode node) {

         // The switch compares strings exactly and case-sensitively, and XmlNode.Name includes any
         // namespace prefix, so "checkbox" or "f:CheckBox" falls to the default branch and returns
         // null.
         switch (node.Name) {
            case CHECK_BOX_ELEMENT_NAME:
               return new CheckBox();
            case COMBO_BOX_ELEMENT_NAME:
               return new ComboBox();
            case DATE_TIME_PICKER_ELEMENT_NAME:
               return new DateTimePicker();
            case EDIT_BOX_ELEMENT_NAME:
               return new EditBox();
            case IMAGE_ELEMENT_NAME:
               return new Image();
            case LABEL_ELEMENT_NAME:
               return new Label();
            case LINE_ELEMENT_NAME:
               return new Line();
            case LIST_BOX_ELEMENT_NAME:
               return new ListBox();
            case RADIO_BUTTON_ELEMENT_NAME:
               return new RadioButton();
            case RECTANGLE_ELEMENT_NAME:
               return new Rectangle();
            case TEXT_BOX_ELEMENT_NAME:
               return new TextBox();
            default:
               return null;
         }
      }//CreateFromXml
      #endregion

      #region protected methods

      /// <summary>
      /// Passes Defaults.ANGLE as the default argument, the same constant that SetAngle skips, so a
      /// node written without an Angle attribute is handed that constant again on reading.
      /// </summary>
      protected int GetAngle(XmlNode node) {
         return _xmlReader.GetAttribute(node, "Angle", Defaults.ANGLE);
      }//GetAngle

      protected int GetAngle(ContainerControl control) {
         return control.Angle;
      }//GetAngle

      /// <summary>
      /// Writes nothing when the angle equals Defaults.ANGLE; any other value, such as 90, produces
      /// an Angle attribute on the node.
      /// </summary>
      protected void SetAngle(XmlNode node, int angle) {
         if (angle != Defaults.ANGLE) {
            _xmlWriter.SetAttribute(node, "Angle", angle);
         }
      }//SetAngle

      protected void SetAngle(ContainerControl control, int angle) {
         control.Angle = angle;
      }//SetAngle


      //
      // Background color
      //
      protected System.Windows.Media.Color GetBackgroundColor(XmlNode node) {
         // The attribute is named Background, not BackgroundColor; code that edits the XML
         // directly must use this name.
         return _xmlReader.GetAttribute(node, "Background", Defaults.BACKGROUND_COLOR);
      }//GetBackgroundColor

      protected System.Windows.Media.Color GetBackgroundColor(ContainerControl control) {
         return control.BackgroundColor;
      }//GetBackgroundColor

      protected void SetBackgroundColor(XmlNode node, System.Windows.Media.Color color) {
         if (color != Defaults.BACKGROUND_COLOR) {
            _xmlWriter.SetAttribute(node, "Background", color);
         }
      }//SetBackgroundColor

      protected void SetBackgroundColor(ContainerControl control, System.Windows.Media.Color color) {
         control.BackgroundColor = color;
      }//SetBackgroundColor


      //
      // Combo box items
      //
      protected List<ComboBoxItem> GetComboBoxItems(XmlNode node) {
         // Builds a new list every call; a combo box node with no ComboBoxItem children yields an
         // empty list, not null.
         var items = new List<ComboBoxItem>();
         // SelectNodes with a bare name selects only direct children with exactly that tag, in
         // document order, so items nested deeper or named differently are not picked up.
         foreach(XmlNode comboBoxItemNode in node.SelectNodes(COMBO_BOX_ITEM_ELEMENT_NAME)) {
            string text = _xmlReader.GetAttribute(comboBoxItemNode, "Text", Defaults.TEXT);
            string visibilityExpression = _xmlReader.GetAttribute(comboBoxItemNode, "IsVisible", Defaults.VISIBILITY_EXPRESSION);
            string selectedExpression = _xmlReader.GetAttribute(comboBoxItemNode, "IsSelected", Defaults.SELECTED_EXPRESSION);
            // Each attribute is read independently with its own default, so an item element with
            // only a Text attribute still gets default visibility and selection expressions.
            items.Add(new ComboBoxItem {
               Text = text,
               VisibilityExpression = visibilityExpression,
               SelectedExpression = selectedExpression
            });
         }
         return items;
      }//GetComboBoxItems

      protected List<ComboBoxItem> GetComboBoxItems(ContainerControl control) {
         return control.ComboBoxItems;
      }//GetComboBoxItems

      /// <summary>
      /// Appends one child per item and removes nothing, so calling this twice on the same node
      /// leaves each item in the XML twice, and an empty list adds no children.
      /// </summary>
      protected void SetComboBoxItems(XmlNode comboBoxNode, List<ComboBoxItem> items) {

         foreach(ComboBoxItem item in items) {
            // The child's tag comes from item.XmlElementName, while GetComboBoxItems selects only
            // children named ComboBoxItem, so an item is read back only when those two names
            // agree.
            var node = _xmlWriter.AddChildNode(item.XmlElementName, comboBoxNode);
            // Text is written for every item, even when it equals Defaults.TEXT, unlike the two
            // expressions below that are skipped at their defaults.
            _xmlWriter.SetAttribute(node, "Text", item.Text);
            if (item.VisibilityExpression != Defaults.VISIBILITY_EXPRESSION) {
               _xmlWriter.SetAttribute(node, "IsVisible", item.VisibilityExpression);
            }
            if (item.SelectedExpression != Defaults.SELECTED_EXPRESSION) {
               _xmlWriter.SetAttribute(node, "IsSelected", item.SelectedExpression);
            }
         }

      }//SetComboBoxItems

      protected void SetComboBoxItems(ContainerControl control, List<ComboBoxItem> items) {
         control.ComboBoxItems = items;
      }//SetComboBoxItems


      //
      // CornerRadius
      //
      protected double GetCornerRadius(XmlNode node) {
         return _xmlReader.GetAttribute(node, "CornerRadius", Defaults.CORNER_RADIUS);
      }//GetCornerRadius

      protected double GetCornerRadius(ContainerControl control) {
         return control.CornerRadius;
      }//GetCornerRadius

      /// <summary>
      /// The value is compared as a double with exact equality, so a radius that differs from
      /// Defaults.CORNER_RADIUS only by a tiny fraction is still written.
      /// </summary>
      protected void SetCornerRadius(XmlNode node, double cornerRadius) {
         if (cornerRadius != Defaults.CORNER_RADIUS) {
            _xmlWriter.SetAttribute(node, "CornerRadius", cornerRadius);
         }
      }//SetCornerRadius

      protected void SetCornerRadius(ContainerControl control, double cornerRadius) {
         // The cast truncates toward zero, so a radius of 4.9 read from XML becomes 4 on the
         // control and -2.5 becomes -2; writing that control back to XML then stores 4 or -2, not
         // the original fraction.
         control.CornerRadius = (int)cornerRadius;
      }//SetCornerRadius


      //
      // Font
      //
      protected Font GetFont(XmlNode node) {
         // Composes the font from six separate attribute reads on the same node, each with its own
         // default, so a node with only FontSize set still gets default color, name and style
         // flags.
         return new Font {
            Color = GetTextColor(node),
            Name = GetFontName(node),
            IsBold = GetIsBold(node),
            IsItalics = GetIsItalics(node),
            IsUnderlined = GetIsUnderlined(node),
            Size = GetFontSize(node)
         };
      }//GetFont

      /// <summary>
      /// Builds a new Font from the container's current values on every call; each value is read
      /// through its own single-value getter.
      /// </summary>
      protected Font GetFont(ContainerControl control) {
         return new Font {
            Color = GetTextColor(control),
            Name = GetFontName(control),
            IsBold = GetIsBold(control),
            IsItalics = GetIsItalics(control),
            IsUnderlined = GetIsUnderlined(control),
            Size = GetFontSize(control)
         };
      }//GetFont

      /// <summary>
      /// Each of the six setters skips its own default, so an all-default font adds no attributes
      /// at all, while a single non-default value adds exactly one attribute.
      /// </summary>
      protected void SetFont(XmlNode node, Font font) {
         SetTextColor(node, font.Color);
         SetFontName(node, font.Name);
         SetIsBold(node, font.IsBold);
         SetIsItalics(node, font.IsItalics);
         SetIsUnderlined(node, font.IsUnderlined);
         SetFontSize(node, font.Size);
      }//SetFont

      protected void SetFont(ContainerControl control, Font font) {
         SetTextColor(control, font.Color);
         SetFontName(control, font.Name);
         SetIsBold(control, font.IsBold);
         SetIsItalics(control, font.IsItalics);
         SetIsUnderlined(control, font.IsUnderlined);
         SetFontSize(control, font.Size);
      }//SetFont


      //
      // Font name
      //
      protected string GetFontName(XmlNode node) {
         return _xmlReader.GetAttribute(node, "FontName", Defaults.FONT_NAME);
      }//GetFontName

      protected string GetFontName(ContainerControl control) {
         return control.FontName;
      }//GetFontName

      protected void SetFontName(XmlNode node, string name) {
         if (name != Defaults.FONT_NAME) {
            _xmlWriter.SetAttribute(node, "FontName", name);
         }
      }//SetFontName

      protected void SetFontName(ContainerControl control, string name) {
         control.FontName = name;
      }//SetFontName


      //
      // Font size
      //
      protected double GetFontSize(XmlNode node) {
         return _xmlReader.GetAttribute(node, "FontSize", Defaults.FONT_SIZE);
      }//GetFontSize

      protected double GetFontSize(ContainerControl control) {
         // The container keeps the size in a property named FontSize_, which is what both
         // font-size overloads read and write.
         return control.FontSize_;
      }//GetFontSize

      protected void SetFontSize(XmlNode node, double size) {
         if (size != Defaults.FONT_SIZE) {
            _xmlWriter.SetAttribute(node, "FontSize", size);
         }
      }//SetFontSize

      protected void SetFontSize(ContainerControl control, double size) {
         control.FontSize_ = size;
      }//SetFontSize


      //
      // GroupName
      //
      protected string GetGroupName(XmlNode node) {
         return _xmlReader.GetAttribute(node, "GroupName", Defaults.GROUP_NAME);
      }//GetGroupName

      protected string GetGroupName(ContainerControl control) {
         return control.GroupName;
      }//GetGroupName

      protected void SetGroupName(XmlNode node, string name) {
         if (name != Defaults.GROUP_NAME) {
            _xmlWriter.SetAttribute(node, "GroupName", name);
         }
      }//SetGroupName

      protected void SetGroupName(ContainerControl control, string name) {
         control.GroupName = name;
      }//SetGroupName


      //
      // Height
      //
      protected double GetHeight(XmlNode node) {
         // Height, Left, Top and Width take their defaults from the matching member of
         // Defaults.POSITION rather than from separate constants.
         return _xmlReader.GetAttribute(node, "Height", Defaults.POSITION.Height);
      }//GetHeight

      protected double GetHeight(ContainerControl control) {
         // Reads ActualHeight while SetHeight assigns Height, so the value returned here is taken
         // from a different property than the one the setter writes.
         return control.ActualHeight;
      }//GetHeight

      /// <summary>
      /// Unlike most XML setters this one has no default check, so Height is always written; Left,
      /// Top and Width behave the same way.
      /// </summary>
      protected void SetHeight(XmlNode node, double height) {
         _xmlWriter.SetAttribute(node, "Height", height);
      }//SetHeight

      protected void SetHeight(ContainerControl control, double height) {
         control.Height = height;
      }//SetHeight


      //
      // Horizontal text alignment
      //
      protected System.Windows.HorizontalAlignment GetHorizontalTextAlignment(XmlNode node) {
         return _xmlReader.GetAttribute(node, "HorizontalTextAlignment", Defaults.HORIZONTAL_TEXT_ALIGNMENT);
      }//GetHorizontalTextAlignment

      protected System.Windows.HorizontalAlignment GetHorizontalTextAlignment(ContainerControl control) {
         return control.HorizontalTextAlignment;
      }//GetHorizontalTextAlignment

      protected void SetHorizontalTextAlignment(XmlNode node, System.Windows.HorizontalAlignment alignment) {
         if (alignment != Defaults.HORIZONTAL_TEXT_ALIGNMENT) {
            _xmlWriter.SetAttribute(node, "HorizontalTextAlignment", alignment);
         }
      }//SetHorizontalTextAlignment

      protected void SetHorizontalTextAlignment(ContainerControl control, System.Windows.HorizontalAlignment alignment) {
         control.HorizontalTextAlignment = alignment;
      }//SetHorizontalTextAlignment


      //
      // Image data helper methods
      //
      protected string ExtractImageToFile(XmlNode imageNode, string originalPath) {

         // Looks for a Data child of the image node; when none exists the method writes no file
         // and returns null.
         XmlNode dataNode = _xmlReader.GetNode("Data", imageNode);
         if (dataNode != null) {

            // Convert the base-64 encoded string to binary.
            byte[] imageData = Convert.FromBase64String(dataNode.InnerText);

            // Get a unique file in the temp directory.
            string tempDir = Paths.GetTempDirectory();
            // Only the last path segment is kept, so for "C:\pics\logo.png" the name becomes
            // "logo.png" and the original folder plays no part in where the copy goes.
            string originalFilename = Path.GetFileName(originalPath);
            string dstFullPath;
            // The unique path is built from the temp directory and the original file name and
            // comes back through the out parameter; the call's return value is not used.
            Paths.GetUniqueGuidPath(Path.Combine(tempDir,originalFilename), out dstFullPath);

            // Create a file and store the image data there.
            using(var fileStream = new FileStream(dstFullPath, FileMode.Create, FileAccess.Write)) {
               // The whole decoded array is written in one call; FileMode.Create truncates a file
               // that already exists at the destination.
               fileStream.Write(imageData, 0, imageData.Length);
            }

            // The caller gets the path of the new temp copy, not the original path that was passed
            // in.
            return dstFullPath;
         }
         // Reached only when the node has no Data child, which happens when SetImageData found no
         // file at the given path.
         return null;

      }//ExtractImageToFile

      /// <summary>
      /// Embeds the file's bytes as a Data child so that ExtractImageToFile can recreate the image
      /// from the XML alone.
      /// </summary>
      protected void SetImageData(XmlNode imageNode, string path) {
         // When the file does not exist no Data child is added, so a later ExtractImageToFile on
         // this node returns null instead of a path.
         if (File.Exists(path)) {
            var data = _xmlWriter.AddChildNode("Data", imageNode);
            // The text stored here is what ExtractImageToFile later decodes with
            // Convert.FromBase64String; text that is not valid base-64 makes that decode throw
            // FormatException.
            data.InnerText = Conversion.FileToBase64(path);
         }
      }//SetImageData


      //
      // ImagePath
      //
      protected string GetImagePath(XmlNode node) {
         // The image path is stored under the attribute name Path.
         return _xmlReader.GetAttribute(node, "Path", Defaults.IMAGE_PATH);
      }//GetImagePath

      protected string GetImagePath(ContainerControl control) {
         return control.ImagePath;
      }//GetImagePath

      protected void SetImagePath(XmlNode node, string path) {
         if (path != Defaults.IMAGE_PATH) {
            _xmlWriter.SetAttribute(node, "Path", path);
         }
      }//SetImagePath

      protected void SetImagePath(ContainerControl control, string path) {
         // Goes through the container's SetImagePath method with false as its second argument
         // instead of assigning a property.
         control.SetImagePath(path, false);
      }//SetImagePath


      //
      // IsBold
      //
      protected bool GetIsBold(XmlNode node) {
         return _xmlReader.GetAttribute(node, "IsBold", Defaults.IS_BOLD);
      }//GetIsBold

      protected bool GetIsBold(ContainerControl control) {
         return control.IsBold;
      }//GetIsBold

      protected void SetIsBold(XmlNode node, bool isBold) {
         if (isBold != Defaults.IS_BOLD) {
            _xmlWriter.SetAttribute(node, "IsBold", isBold);
         }
      }//SetIsBold

      protected void SetIsBold(ContainerControl control, bool isBold) {
         control.IsBold = isBold;
      }//SetIsBold


      //
      // IsChecked
      //
      protected bool GetIsChecked(XmlNode node) {
         return _xmlReader.GetAttribute(node, "IsChecked", Defaults.IS_CHECKED);
      }//GetIsChecked

      protected bool GetIsChecked(ContainerControl control) {
         return control.IsChecked;
      }//GetIsChecked

      protected void SetIsChecked(XmlNode node, bool isChecked) {
         if (isChecked != Defaults.IS_CHECKED) {
            _xmlWriter.SetAttribute(node, "IsChecked", isChecked);
         }
      }//SetIsChecked

      protected void SetIsChecked(ContainerControl control, bool isChecked) {
         control.IsChecked = isChecked;
      }//SetIsChecked


      //
      // IsItalics
      //
      protected bool GetIsItalics(XmlNode node) {
         return _xmlReader.GetAttribute(node, "IsItalics", Defaults.IS_ITALICS);
      }//GetIsItalics

      protected bool GetIsItalics(ContainerControl control) {
         return control.IsItalics;
      }//GetIsItalics

      protected void SetIsItalics(XmlNode node, bool isItalics) {
         if (isItalics != Defaults.IS_ITALICS) {
            _xmlWriter.SetAttribute(node, "IsItalics", isItalics);
         }
      }//SetIsItalics

      protected void SetIsItalics(ContainerControl control, bool isItalics) {
         control.IsItalics = isItalics;
      }//SetIsItalics


      //
      // IsReadOnly
      //
      protected bool GetIsReadOnly(XmlNode node) {
         return _xmlReader.GetAttribute(node, "IsReadOnly", Defaults.IS_READ_ONLY);
      }//GetIsReadOnly

      protected bool GetIsReadOnly(ContainerControl control) {
         return control.IsReadOnly;
      }//GetIsReadOnly

      protected void SetIsReadOnly(XmlNode node, bool isReadOnly) {
         if (isReadOnly != Defaults.IS_READ_ONLY) {
            _xmlWriter.SetAttribute(node, "IsReadOnly", isReadOnly);
         }
      }//SetIsReadOnly

      protected void SetIsReadOnly(ContainerControl control, bool isReadOnly) {
         control.IsReadOnly = isReadOnly;
      }//SetIsReadOnly


      //
      // IsRequired
      //
      protected bool GetIsRequired(XmlNode node) {
         return _xmlReader.GetAttribute(node, "IsRequired", Defaults.IS_REQUIRED);
      }//GetIsRequired

      protected bool GetIsRequired(ContainerControl control) {
         return control.IsRequired;
      }//GetIsRequired

      protected void SetIsRequired(XmlNode node, bool isRequired) {
         if (isRequired != Defaults.IS_REQUIRED) {
            _xmlWriter.SetAttribute(node, "IsRequired", isRequired);
         }
      }//SetIsRequired

      protected void SetIsRequired(ContainerControl control, bool isRequired) {
         control.IsRequired = isRequired;
      }//SetIsRequired


      //
      // IsTitle
      //
      protected bool GetIsTitle(XmlNode node) {
         return _xmlReader.GetAttribute(node, "IsTitle", Defaults.IS_TITLE);
      }//GetIsTitle

      protected bool GetIsTitle(ContainerControl control) {
         return control.IsTitle;
      }//GetIsTitle

      protected void SetIsTitle(XmlNode node, bool isTitle) {
         if (isTitle != Defaults.IS_TITLE) {
            _xmlWriter.SetAttribute(node, "IsTitle", isTitle);
         }
      }//SetIsTitle

      protected void SetIsTitle(ContainerControl control, bool isTitle) {
         control.IsTitle = isTitle;
      }//SetIsTitle


      //
      // IsUnderlined
      //
      protected bool GetIsUnderlined(XmlNode node) {
         return _xmlReader.GetAttribute(node, "IsUnderlined", Defaults.IS_UNDERLINED);
      }//GetIsUnderlined

      protected bool GetIsUnderlined(ContainerControl control) {
         return control.IsUnderlined;
      }//GetIsUnderlined

      protected void SetIsUnderlined(XmlNode node, bool isUnderlined) {
         if (isUnderlined != Defaults.IS_UNDERLINED) {
            _xmlWriter.SetAttribute(node, "IsUnderlined", isUnderlined);
         }
      }//SetIsUnderlined

      protected void SetIsUnderlined(ContainerControl control, bool isUnderlined) {
         control.IsUnderlined = isUnderlined;
      }//SetIsUnderlined


      //
      // LabelName
      //
      protected string GetLabelName(XmlNode node) {
         return _xmlReader.GetAttribute(node, "LabelName", Defaults.LABEL_NAME);
      }//GetLabelName

      protected string GetLabelName(ContainerControl control) {
         return control.LabelName;
      }//GetLabelName

      protected void SetLabelName(XmlNode node, string name) {
         if (name != Defaults.LABEL_NAME) {
            _xmlWriter.SetAttribute(node, "LabelName", name);
         }
      }//SetLabelName

      protected void SetLabelName(ContainerControl control, string name) {
         control.LabelName = name;
      }//SetLabelName


      //
      // Left
      //
      protected double GetLeft(XmlNode node) {
         return _xmlReader.GetAttribute(node, "Left", Defaults.POSITION.Left);
      }//GetLeft

      protected double GetLeft(ContainerControl control) {
         return control.Left;
      }//GetLeft

      /// <summary>
      /// Always writes Left, even when it equals Defaults.POSITION.Left, so every written control
      /// carries its coordinates.
      /// </summary>
      protected void SetLeft(XmlNode node, double left) {
         _xmlWriter.SetAttribute(node, "Left", left);
      }//SetLeft

      protected void SetLeft(ContainerControl control, double left) {
         control.Left = left;
      }//SetLeft


      //
      // Line color
      //
      protected System.Windows.Media.Color GetLineColor(XmlNode node) {
         return _xmlReader.GetAttribute(node, "LineColor", Defaults.LINE_COLOR);
      }//GetLineColor

      protected System.Windows.Media.Color GetLineColor(ContainerControl control) {
         return control.LineColor;
      }//GetLineColor

      protected void SetLineColor(XmlNode node, System.Windows.Media.Color color) {
         if (color != Defaults.LINE_COLOR) {
            _xmlWriter.SetAttribute(node, "LineColor", color);
         }
      }//SetLineColor

      protected void SetLineColor(ContainerControl control, System.Windows.Media.Color color) {
         control.LineColor = color;
      }//SetLineColor


      //
      // Line slope
      //
      protected LineSlopes GetLineSlope(XmlNode node) {
         // The slope is stored under the attribute name Slope.
         return _xmlReader.GetAttribute(node, "Slope", Defaults.LINE_SLOPE);
      }//GetLineSlope

      protected LineSlopes GetLineSlope(ContainerControl control) {
         return control.LineSlope;
      }//GetLineSlope

      protected void SetLineSlope(XmlNode node, LineSlopes lineSlope) {
         if (lineSlope != Defaults.LINE_SLOPE) {
            _xmlWriter.SetAttribute(node, "Slope", lineSlope);
         }
      }//SetLineSlope

      protected void SetLineSlope(ContainerControl control, LineSlopes lineSlope) {
         control.LineSlope = lineSlope;
      }//SetLineSlope


      //
      // Line style type.
      //
      protected LineStyle.Types GetLineStyleType(XmlNode node) {
         // The line style type is stored under the attribute name LineStyle.
         return _xmlReader.GetAttribute(node, "LineStyle", Defaults.LINE_STYLE_TYPE);
      }//GetLineStyleType

      protected LineStyle.Types GetLineStyleType(ContainerControl control) {
         return control.LineStyleType;
      }//GetLineStyleType

      protected void SetLineStyleType(XmlNode node, LineStyle.Types type) {
         if (type != Defaults.LINE_STYLE_TYPE) {
            _xmlWriter.SetAttribute(node, "LineStyle", type);
         }
      }//SetLineStyleType

      protected void SetLineStyleType(ContainerControl control, LineStyle.Types type) {
         control.LineStyleType = type;
      }//SetLineStyleType


      //
      // Line thickness
      //
      protected double GetLineThickness(XmlNode node) {
         return _xmlReader.GetAttribute(node, "LineThickness", Defaults.LINE_THICKNESS);
      }//GetLineThickness

      protected double GetLineThickness(ContainerControl control) {
         return control.LineThickness;
      }//GetLineThickness

      protected void SetLineThickness(XmlNode node, double thickness) {
         if (thickness != Defaults.LINE_THICKNESS) {
            _xmlWriter.SetAttribute(node, "LineThickness", thickness);
         }
      }//SetLineThickness

      protected void SetLineThickness(ContainerControl control, double thickness) {
         control.LineThickness = thickness;
      }//SetLineThickness


      //
      // List box items
      //
      protected List<ListBoxItem> GetListBoxItems(XmlNode listBoxNode) {
         var items = new List<ListBoxItem>();
         // Selects only direct ListBoxItem children in document order; a list box with none yields
         // an empty list.
         foreach(XmlNode listBoxItemNode in listBoxNode.SelectNodes(LIST_BOX_ITEM_ELEMENT_NAME)) {
            string text = _xmlReader.GetAttribute(listBoxItemNode, "Text", Defaults.TEXT);
            string visibilityExpression = _xmlReader.GetAttribute(listBoxItemNode, "IsVisible", Defaults.VISIBILITY_EXPRESSION);
            string selectedExpression = _xmlReader.GetAttribute(listBoxItemNode, "IsSelected", Defaults.SELECTED_EXPRESSION);
            items.Add(new ListBoxItem {
               Text = text,
               VisibilityExpression = visibilityExpression,
               SelectedExpression = selectedExpression
            });
         }
         return items;
      }//GetListBoxItems

      protected List<ListBoxItem> GetListBoxItems(ContainerControl control) {
         return control.ListBoxItems;
      }//GetListBoxItems

      /// <summary>
      /// Appends one child per item and removes nothing, so repeated calls on the same node
      /// duplicate the items.
      /// </summary>
      protected void SetListBoxItems(XmlNode listBoxNode, List<ListBoxItem> items) {

         foreach(ListBoxItem item in items) {
            // As with combo boxes, the child's tag comes from item.XmlElementName, while
            // GetListBoxItems selects only children named ListBoxItem.
            var node = _xmlWriter.AddChildNode(item.XmlElementName, listBoxNode);
            // Text is always written; the visibility and selection expressions are written only
            // when they differ from their defaults.
            _xmlWriter.SetAttribute(node, "Text", item.Text);
            if (item.VisibilityExpression != Defaults.VISIBILITY_EXPRESSION) {
               _xmlWriter.SetAttribute(node, "IsVisible", item.VisibilityExpression);
            }
            if (item.SelectedExpression != Defaults.SELECTED_EXPRESSION) {
               _xmlWriter.SetAttribute(node, "IsSelected", item.SelectedExpression);
            }
         }

      }//SetListBoxItems

      protected void SetListBoxItems(ContainerControl control, List<ListBoxItem> items) {
         control.ListBoxItems = items;
      }//SetListBoxItems


      //
      // MobileOrder
      //
      protected int GetMobileOrder(XmlNode node) {
         return _xmlReader.GetAttribute(node, "MobileOrder", Defaults.MOBILE_ORDER);
      }//GetMobileOrder

      protected int GetMobileOrder(ContainerControl control) {
         return control.MobileOrder;
      }//GetMobileOrder

      protected void SetMobileOrder(XmlNode node, int mobileOrder) {
         if (mobileOrder != Defaults.MOBILE_ORDER) {
            _xmlWriter.SetAttribute(node, "MobileOrder", mobileOrder);
         }
      }//SetMobileOrder

      protected void SetMobileOrder(ContainerControl control, int mobileOrder) {
         control.MobileOrder = mobileOrder;
      }//SetMobileOrder


      //
      // Name
      //
      protected string GetName(XmlNode node) {
         return _xmlReader.GetAttribute(node, "Name", Defaults.NAME);
      }//GetName

      protected string GetName(ContainerControl control) {
         // On the container side the control's name is held in FieldName.
         return control.FieldName;
      }//GetName

      /// <summary>
      /// The name is written unconditionally, with no check against Defaults.NAME.
      /// </summary>
      protected void SetName(XmlNode node, string name) {
         _xmlWriter.SetAttribute(node, "Name", name);
      }//SetName

      protected void SetName(ContainerControl control, string name) {
         control.FieldName = name;
      }//SetName


      //
      // Position
      //
      protected Position GetPosition(XmlNode node) {
         // Built from four separate attribute reads; any missing coordinate falls back to its own
         // member of Defaults.POSITION.
         return new Position {
            Top = GetTop(node),
            Left = GetLeft(node),
            Width = GetWidth(node),
            Height = GetHeight(node)
         };
      }//GetPosition

      protected Position GetPosition(ContainerControl control) {
         return new Position {
            Top = GetTop(control),
            Left = GetLeft(control),
            Width = GetWidth(control),
            Height = GetHeight(control)
         };
      }//GetPosition

      /// <summary>
      /// The four setters it calls have no default check, so every position is written as four
      /// attributes.
      /// </summary>
      protected void SetPosition(XmlNode node, Position position) {
         SetLeft(node, position.Left);
         SetTop(node, position.Top);
         SetWidth(node, position.Width);
         SetHeight(node, position.Height);
      }//SetPosition

      /// <summary>
      /// Sets Width and Height, whereas GetPosition(ContainerControl) reads ActualWidth and
      /// ActualHeight, so a position read back right after this call comes from different
      /// properties.
      /// </summary>
      protected void SetPosition(ContainerControl control, Position position) {
         SetLeft(control, position.Left);
         SetTop(control, position.Top);
         SetWidth(control, position.Width);
         SetHeight(control, position.Height);
      }//SetPosition


      //
      // TabOrder
      //
      protected int GetTabOrder(XmlNode node) {
         return _xmlReader.GetAttribute(node, "TabOrder", Defaults.TAB_ORDER);
      }//GetTabOrder

      protected int GetTabOrder(ContainerControl control) {
         return control.TabOrder;
      }//GetTabOrder

      /// <summary>
      /// TabOrder is always written, unlike MobileOrder and ZIndex which are skipped at their
      /// defaults.
      /// </summary>
      protected void SetTabOrder(XmlNode node, int tabOrder) {
         _xmlWriter.SetAttribute(node, "TabOrder", tabOrder);
      }//SetTabOrder

      protected void SetTabOrder(ContainerControl control, int tabOrder) {
         control.TabOrder = tabOrder;
      }//SetTabOrder


      //
      // Text
      //
      protected string GetText(XmlNode node) {
         return _xmlReader.GetAttribute(node, "Text", Defaults.TEXT);
      }//GetText

      protected string GetText(ContainerControl control) {
         return control.Text;
      }//GetText

      /// <summary>
      /// Exact string comparison: text equal to Defaults.TEXT leaves no attribute, any other text,
      /// including different casing, is written.
      /// </summary>
      protected void SetText(XmlNode node, string text) {
         if (text != Defaults.TEXT) {
            _xmlWriter.SetAttribute(node, "Text", text);
         }
      }//SetText

      protected void SetText(ContainerControl control, string text) {
         control.Text = text;
      }//SetText


      //
      // Format
      //
      protected string GetFormat(XmlNode node) {
         return _xmlReader.GetAttribute(node, "Format", Defaults.FORMAT);
      }//GetFormat

      protected string GetFormat(ContainerControl control) {
         return control.Format;
      }//GetFormat

      protected void SetFormat(XmlNode node, string format) {
         if (format != Defaults.FORMAT) {
            _xmlWriter.SetAttribute(node, "Format", format);
         }
      }//SetFormat

      protected void SetFormat(ContainerControl control, string format) {
         control.Format = format;
      }//SetFormat


      //
      // Text color
      //
      protected System.Windows.Media.Color GetTextColor(XmlNode node) {
         return _xmlReader.GetAttribute(node, "TextColor", Defaults.TEXT_COLOR);
      }//GetTextColor

      protected System.Windows.Media.Color GetTextColor(ContainerControl control) {
         return control.TextColor;
      }//GetTextColor

      protected void SetTextColor(XmlNode node, System.Windows.Media.Color color) {
         if (color != Defaults.TEXT_COLOR) {
            _xmlWriter.SetAttribute(node, "TextColor", color);
         }
      }//SetTextColor

      protected void SetTextColor(ContainerControl control, System.Windows.Media.Color color) {
         control.TextColor = color;
      }//SetTextColor


      //
      // Vertical text alignment
      //
      protected System.Windows.VerticalAlignment GetVerticalTextAlignment(XmlNode node) {
         return _xmlReader.GetAttribute(node, "VerticalTextAlignment", Defaults.VERTICAL_TEXT_ALIGNMENT);
      }//GetVerticalTextAlignment

      protected System.Windows.VerticalAlignment GetVerticalTextAlignment(ContainerControl control) {
         return control.VerticalTextAlignment;
      }//GetVerticalTextAlignment

      protected void SetVerticalTextAlignment(XmlNode node, System.Windows.VerticalAlignment alignment) {
         if (alignment != Defaults.VERTICAL_TEXT_ALIGNMENT) {
            _xmlWriter.SetAttribute(node, "VerticalTextAlignment", alignment);
         }
      }//SetVerticalTextAlignment

      protected void SetVerticalTextAlignment(ContainerControl control, System.Windows.VerticalAlignment alignment) {
         control.VerticalTextAlignment = alignment;
      }//SetVerticalTextAlignment


      //
      // Top
      //
      protected double GetTop(XmlNode node) {
         return _xmlReader.GetAttribute(node, "Top", Defaults.POSITION.Top);
      }//GetTop

      protected double GetTop(ContainerControl control) {
         return control.Top;
      }//GetTop

      protected void SetTop(XmlNode node, double top) {
         _xmlWriter.SetAttribute(node, "Top", top);
      }//SetTop

      protected void SetTop(ContainerControl control, double top) {
         control.Top = top;
      }//SetTop


      //
      // Visibility
      //
      protected VisibilityModes GetVisibilityMode(XmlNode node) {
         return _xmlReader.GetAttribute(node, "VisibilityMode", Defaults.VISIBILITY_MODE);
      }//GetVisibilityMode

      protected VisibilityModes GetVisibilityMode(ContainerControl control) {
         return control.VisibilityMode;
      }//GetVisibilityMode

      protected void SetVisibilityMode(XmlNode node, VisibilityModes mode) {
         if (mode != Defaults.VISIBILITY_MODE) {
            _xmlWriter.SetAttribute(node, "VisibilityMode", mode);
         }
      }//SetVisibilityMode

      protected void SetVisibilityMode(ContainerControl control, VisibilityModes mode) {
         control.VisibilityMode = mode;
      }//SetVisibilityMode


      //
      // Visibility expression
      //
      protected string GetVisibilityExpression(XmlNode node) {
         // Reads the IsVisible attribute, the same name SetVisibilityExpression writes and the
         // item readers use.
         return _xmlReader.GetAttribute(node, "IsVisible", Defaults.VISIBILITY_EXPRESSION);
      }//GetVisibilityExpression

      protected string GetVisibilityExpression(ContainerControl control) {
         return control.VisibilityExpression;
      }//GetVisibilityExpression

      protected void SetVisibilityExpression(XmlNode node, string expression) {
         if (expression != Defaults.VISIBILITY_EXPRESSION) {
            _xmlWriter.SetAttribute(node, "IsVisible", expression);
         }
      }//SetVisibilityExpression

      protected void SetVisibilityExpression(ContainerControl control, string expression) {
         control.VisibilityExpression = expression;
      }//SetVisibilityExpression


      //
      // Width
      //
      protected double GetWidth(XmlNode node) {
         return _xmlReader.GetAttribute(node, "Width", Defaults.POSITION.Width);
      }//GetWidth

      protected double GetWidth(ContainerControl control) {
         // Reads ActualWidth while SetWidth assigns Width, so the value returned here is taken
         // from a different property than the one the setter writes.
         return control.ActualWidth;
      }//GetWidth

      protected void SetWidth(XmlNode node, double width) {
         _xmlWriter.SetAttribute(node, "Width", width);
      }//SetWidth

      protected void SetWidth(ContainerControl control, double width) {
         control.Width = width;
      }//SetWidth


      //
      // ZIndex
      //
      protected int GetZIndex(XmlNode node) {
         return _xmlReader.GetAttribute(node, "ZIndex", Defaults.ZINDEX);
      }//GetZIndex

      protected int GetZIndex(ContainerControl control) {
         return control.ZIndex;
      }//GetZIndex

      protected void SetZIndex(XmlNode node, int zIndex) {
         if (zIndex != Defaults.ZINDEX) {
            _xmlWriter.SetAttribute(node, "ZIndex", zIndex);
         }
      }//SetZIndex

      protected void SetZIndex(ContainerControl control, int zIndex) {
         control.ZIndex = zIndex;
      }//SetZIndex


      //
      // MobileKeyboard
      //
      protected MobileKeyboard GetMobileKeyboard(XmlNode node) {
         // Passes Defaults.MOBILE_KEYBOARD as the default argument, the same constant
         // SetMobileKeyboard skips.
         return _xmlReader.GetAttribute(node, "MobileKeyboard", Defaults.MOBILE_KEYBOARD);
      }//GetMobileKeyboard

      protected MobileKeyboard GetMobileKeyboard(ContainerControl control) {
         return control.MobileKeyboard;
      }//GetMobileKeyboard

      protected void SetMobileKeyboard(XmlNode node, MobileKeyboard mobileKeyboard) {
         if (mobileKeyboard != Defaults.MOBILE_KEYBOARD) {
            _xmlWriter.SetAttribute(node, "MobileKeyboard", mobileKeyboard);
         }
      }//SetMobileKeyboard

      protected void SetMobileKeyboard(ContainerControl control, MobileKeyboard mobileKeyboard) {
         control.MobileKeyboard = mobileKeyboard;
      }//SetMobileKeyboard

      #endregion

      #region public enumerations

      /// <summary>
      /// Undefined is the first member and so has value 0, which makes it the value of Type on a
      /// new Control until something assigns it.
      /// </summary>
      public enum Types {
         Undefined,
         CheckBox,
         ComboBox,
         DateTimePicker,
         EditBox,
         Image,
         Label,
         Line,
         ListBox,
         RadioButton,
         Rectangle,
         /// <summary>
         /// Separator is a member here, though neither factory above returns an instance for it.
         /// </summary>
         Separator,
         TextBox
      }//Types
      #endregion
   }//Control
}//Namespace
