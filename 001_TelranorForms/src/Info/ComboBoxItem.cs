/*
 * Construction assigns the combo-box item element name constant to XmlElementName.
 */
namespace Telranor.Forms.Info;

#region Object model

public partial class ComboBoxItem : ListItemBase
{
    public ComboBoxItem()
    {
        XmlElementName = Control.COMBO_BOX_ITEM_ELEMENT_NAME;
    }
}
#endregion
