namespace Telranor.Forms
{
    /// <summary>
    /// This is a delegate that receives notifications of 
    /// when a form becomes dirty (needs to be saved). 
    /// </summary>
    public delegate void IsDirtyHandler(bool isDirty);

    /// <summary>
    /// This is a delegate that receives notifications of
    /// when a page has been added.
    /// </summary>
    public delegate void OnAddedPageHandler();

    /// <summary>
    /// This is a delegate that receives notifications of
    /// when a page has been deleted.
    /// </summary>
    public delegate void OnDeletedPageHandler();

    /// <summary>
    /// This defines the slope of a line.
    /// </summary>
    public enum LineSlopes { Falling, Rising }

    /// <summary>
    /// These define the selection states available.
    /// </summary>
    public enum SelectionStates
    {
        /// <summary>
        /// This item is unselected.
        /// </summary>
        Unselected,

        /// <summary>
        /// This item has been selected.
        /// </summary>
        SecondarySelected,

        /// <summary>
        /// This item is currently selected.
        /// </summary>
        PrimarySelected
    }

    /// <summary>
    /// These define the location of a selection thumb on an item (used
    /// while resizing an item).
    /// </summary>
    public enum ThumbLocations
    {
        /// <summary>
        /// There is no location on the item. This will be selected if
        /// the mouse is not located on the item.
        /// </summary>
        None,

        /// <summary>
        /// This indicates the center left (west) location of the item where the 
        /// selection thumb would appear.
        /// </summary>
        Left,

        /// <summary>
        /// This indicates the top left (north-west) location of the item where the 
        /// selection thumb would appear. This is the start of a line.
        /// </summary>
        TopLeft,

        /// <summary>
        /// This indicates the top center (north) location of the item where the 
        /// selection thumb would appear.
        /// </summary>
        Top,

        /// <summary>
        /// This indicates the top right (north-east) location of the item where the 
        /// selection thumb would appear.
        /// </summary>
        TopRight,

        /// <summary>
        /// This indicates the center right (east) location of the item where the 
        /// selection thumb would appear.
        /// </summary>
        Right,

        /// <summary>
        /// This indicates the bottom left (south-west) location of the item where the 
        /// selection thumb would appear.
        /// </summary>
        BottomLeft,

        /// <summary>
        /// This indicates the bottom center (south) location of the item where the 
        /// selection thumb would appear.
        /// </summary>
        Bottom,

        /// <summary>
        /// This indicates the bottom right (south-east) location of the item where the 
        /// selection thumb would appear.
        /// </summary>
        BottomRight,

        /// <summary>
        /// This indicates the left (west) end of the line.
        /// </summary>
        Start,

        /// <summary>
        /// This indicates the right (east) end of the line.
        /// </summary>
        End
    }

    /// <summary>
    /// These define valid navigation modes for the canvas.
    /// </summary>
    public enum NavigationModes
    {
        /// <summary>
        /// The canvas is in a point and edit mode where the mouse selects and edits
        /// items on one screen/page
        /// </summary>
        Point,

        /// <summary>
        /// The canvas is in a pan and zoom mode where the user can pan and zoom, but not
        /// select items.
        /// </summary>
        Pan
    }

    /// <summary>
    /// These define valid operating modes for the container control.
    /// </summary>
    public enum Modes
    {
        /// <summary>
        /// The container is in Build mode.
        /// </summary>
        Build,

        /// <summary>
        /// The container is in Fill Out mode.
        /// </summary>
        FillOut
    }
}
