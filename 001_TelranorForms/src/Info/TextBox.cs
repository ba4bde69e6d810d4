namespace Telranor.Forms.Info;

/// <summary>
/// A multi-line text item: an edit box under its own element name.
/// </summary>
public class TextBox : EditBox
{
    public TextBox()
    {
        Type = Types.TextBox;
        XmlElementName = TEXT_BOX_ELEMENT_NAME;
    }
}
