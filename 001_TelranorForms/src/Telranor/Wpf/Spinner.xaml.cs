/*
 * The code-behind only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace Telranor.Wpf
{
    public partial class Spinner : UserControl
    {
        public Spinner()
        {
            InitializeComponent();
        }
    }
}
