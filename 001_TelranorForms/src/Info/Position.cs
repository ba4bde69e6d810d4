/*
 * Holds a rectangle's top and left position with its width and height.
 */
namespace Telranor.Forms.Info;

public class Position
{
    public double Top { get; set; }
    public double Left { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
