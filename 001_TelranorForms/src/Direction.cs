namespace Telranor.Forms
{
    /// <summary>
    /// This defines the direction of a movement.
    /// </summary>
    public enum Directions { Left, Right, Up, Down, In, Out}

	public enum EditMode { Unlocked, Locked, AlwaysLocked };

	public enum MobileKeyboard { Default, Alphanumeric, Numeric, Handwriting };

	public enum VisibilityModes { All, DesktopOnly, MobileOnly }
}
