/*
 * A ListItemBase tagged with the list box item element name.
 */
namespace Telranor.Forms.Info;

#region Object model

public partial class ListBoxItem : ListItemBase
{
    public ListBoxItem()
    {
        XmlElementName = Control.LIST_BOX_ITEM_ELEMENT_NAME;
    }
}
#endregion
