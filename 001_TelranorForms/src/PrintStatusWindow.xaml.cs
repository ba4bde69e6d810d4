/*
 * Shows the printer library's overall print status as an icon and a text set by SetStatus, in the
 * way LoadingStatusWindow shows a load. Success closes the window at once; an error leaves it open
 * for the user to dismiss with OK.
 */
using System.Windows;

namespace Telranor.Forms
{
  /// <summary>
  /// Interaction logic for PrintStatusWindow.xaml
  /// </summary>
  public partial class PrintStatusWindow : Window
  {
    public enum Status
    {
      Printing,
      PrintSuccess,
      PrintError
    }

    private bool _isClosed = false;
    public bool IsClosed
    {
      get { return _isClosed; }
    }

    public PrintStatusWindow()
    {
      this.InitializeComponent();
      this.Closed += PrintStatusWindow_Closed;
    }

    void PrintStatusWindow_Closed(object sender, System.EventArgs e)
    {
      _isClosed = true;
    }

    public void SetStatus(Status status)
    {
      var statusText = "";
      switch (status)
      {
        case Status.Printing:
          statusText = "Printing form.\nPlease wait...";
          _spinner.Visibility = Visibility.Visible;
          _successImage.Visibility = Visibility.Hidden;
          _errorImage.Visibility = Visibility.Hidden;
          break;

        case Status.PrintSuccess:
          statusText = "Form printed successfully.";
          _spinner.Visibility = Visibility.Hidden;
          _successImage.Visibility = Visibility.Visible;
          _errorImage.Visibility = Visibility.Hidden;
          Close();
          break;

        case Status.PrintError:
          statusText = "Error printing form.";
          _spinner.Visibility = Visibility.Hidden;
          _successImage.Visibility = Visibility.Hidden;
          _errorImage.Visibility = Visibility.Visible;
          break;
      }

      _statusTextBlock.Text = statusText;
    }

    private void _okButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      Close();
    }
  }
}
