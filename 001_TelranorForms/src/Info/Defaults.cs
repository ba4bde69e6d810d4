using System.Windows;
using System.Windows.Media;

namespace Telranor.Forms.Info;

/// <summary>
/// The values an item or form takes when its XML leaves them out; item attributes equal to these are not written.
/// The colors are properties so that the class holds no WPF type and loads without PresentationCore.
/// </summary>
public static class Defaults
{
    // Form
    public const int FORM_VERSION = 1;
    public const string FORM_NAME = "";
    public const int TEMPLATE_REVISION = 1;
    public const double PAGE_WIDTH = 768;
    public const double PAGE_HEIGHT = 1008;

    // Items
    public const string NAME = "";
    public static readonly Position POSITION = new Position { Top = 0, Left = 0, Width = 100, Height = 20 };
    public const int TAB_ORDER = 0;
    public const int MOBILE_ORDER = 0;
    public const int ZINDEX = 0;
    public const int ANGLE = 0;
    public const bool IS_READ_ONLY = false;
    public const bool IS_REQUIRED = false;
    public const bool IS_CHECKED = false;
    public const bool IS_TITLE = false;
    public const string TEXT = "";
    public const string FORMAT = "";
    public const string LABEL_NAME = "";
    public const string GROUP_NAME = "";
    public const string IMAGE_PATH = "";
    public const string VISIBILITY_EXPRESSION = "";
    public const string SELECTED_EXPRESSION = "";
    public const VisibilityModes VISIBILITY_MODE = VisibilityModes.All;
    public const MobileKeyboard MOBILE_KEYBOARD = MobileKeyboard.Default;

    // Text
    public const string FONT_NAME = "Segoe UI";
    public const double FONT_SIZE = 12;
    public const bool IS_BOLD = false;
    public const bool IS_ITALICS = false;
    public const bool IS_UNDERLINED = false;
    public static Color TEXT_COLOR => Colors.Black;
    public static Color BACKGROUND_COLOR => Colors.Transparent;
    public const HorizontalAlignment HORIZONTAL_TEXT_ALIGNMENT = HorizontalAlignment.Left;
    public const VerticalAlignment VERTICAL_TEXT_ALIGNMENT = VerticalAlignment.Top;

    // Lines and rectangles
    public static Color LINE_COLOR => Colors.Black;
    public const double LINE_THICKNESS = 1;
    public const LineStyle.Types LINE_STYLE_TYPE = LineStyle.Types.Solid;
    public const LineSlopes LINE_SLOPE = LineSlopes.Falling;
    public const double CORNER_RADIUS = 0;
}
