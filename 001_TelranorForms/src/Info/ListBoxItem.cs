namespace Telranor.Forms.Info;

#region Object model

public partial class ListBoxItem : ListItemBase
{
    public ListBoxItem()
    {
        XmlElementName = "ListBoxItem";
    }
}
#endregion
