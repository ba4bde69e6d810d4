/*
 * Draws one snap grid cell and sets the brush's tiling to the cell size.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telranor.Forms
{
    public partial class SnapGridControl : UserControl
    {
        public SnapGridControl()
        {
            this.InitializeComponent();
        }

        public void SetGridSize(Size size)
        {
            // The rectangle, Viewport and Viewbox all get the same size, so the brush tile and the
            // area it shows match the cell.
            _rectangle.Width = size.Width;
            _rectangle.Height = size.Height;
            _visualBrush.Viewport = new Rect(0, 0, size.Width, size.Height);
            _visualBrush.Viewbox = new Rect(0, 0, size.Width, size.Height);
        }
    }
}
