/*
 * Holds one text style: color, typeface name, size, and the bold, italic and underline flags.
 */
using System.Windows.Media;

namespace Telranor.Forms.Info;

public class Font
{
    public Color Color { get; set; }
    public string Name { get; set; }
    public bool IsBold { get; set; }
    public bool IsItalics { get; set; }
    public bool IsUnderlined { get; set; }
    public double Size { get; set; }
}
