/*
 * Lists the printers of the printer configuration with their label, details and image. Print
 * hands the selected printers to OnPrintClicked and closes the window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Telranor.Printing;

namespace Telranor.Forms
{
  public delegate void PrintClickedHandler(List<IPrinter> selectedPrinters);

  /// <summary>
  /// Interaction logic for PrinterControlWindow.xaml
  /// </summary>
  public partial class PrinterControlWindow : Window
  {
    public event PrintClickedHandler OnPrintClicked;

    public PrinterControlWindow(List<IPrinter> printers)
    {
      this.InitializeComponent();
      _printersListBox.ItemsSource = printers;
    }

    // The printer library names its images relative to the viewer's resources (an unknown icon keeps its own path).
    private void PrinterImage_Loaded(object sender, RoutedEventArgs e)
    {
      var image = (Image)sender;
      image.Source = new BitmapImage(new Uri(new Uri("pack://application:,,,/FormViewer;component/"), ((IPrinter)image.DataContext).ImagePath));
    }

    private void _printButton_Click(object sender, RoutedEventArgs e)
    {
      List<IPrinter> selectedPrinters = _printersListBox.SelectedItems.Cast<IPrinter>().ToList();
      if (selectedPrinters.Count == 0)
      {
        return;
      }

      OnPrintClicked?.Invoke(selectedPrinters);
      DialogResult = true;
    }
  }
}
