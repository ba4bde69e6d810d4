/*
 * A page placed on a parent Canvas through its Top and Left properties, with an overlaid snap grid
 * whose visibility and cell size are set from outside. CloneForPrint creates a new page that
 * swallows mouse and key presses.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telranor.Forms
{
    public partial class PageControl : UserControl
    {
        public double Top
        {
            // Reads and writes the Canvas.Top attached property, so it affects placement only when
            // the page's parent is a Canvas.
            get { return Canvas.GetTop(this); }
            set { Canvas.SetTop(this, value); }
        }

        public double Left
        {
            get { return Canvas.GetLeft(this); }
            set { Canvas.SetLeft(this, value); }
        }

        public PageControl()
        {
            this.InitializeComponent();
            // The page is its own DataContext, so XAML bindings can reach its properties.
            this.DataContext = this;

            this.Loaded += PageControl_Loaded;
        }

        private void PageControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded, so the grid takes the page's Width and Height as they are at that
            // moment.
            _snapGridControl.Width = this.Width;
            _snapGridControl.Height = this.Height;
        }

        public void ShowGrid(bool show)
        {
            _snapGridControl.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetGridSize(Size size)
        {
            _snapGridControl.SetGridSize(size);
        }

        public PageControl CloneForPrint()
        {
            // The new page's preview handlers mark mouse and key presses handled, so it takes no
            // input.
            PageControl print = new PageControl();
            print.PreviewMouseDown += page_PreviewMouseDown;
            print.PreviewKeyDown += page_PreviewKeyDown;

            return print;
        }

        private void page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        private void page_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
