namespace Telranor.Forms.Info;

#region Object model

public partial class ComboBoxItem : ListItemBase
{
    public ComboBoxItem()
    {
        XmlElementName = "ComboBoxItem";
    }
}
#endregion
