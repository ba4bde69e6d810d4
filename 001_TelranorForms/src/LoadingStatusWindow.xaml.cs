/*
 * Shows a load status as an icon and a text set by SetStatus. A spinner shows while loading.
 * Success closes the window at once, so its icon barely shows. An error leaves the window open for
 * the user to dismiss with OK.
 */
using System.Windows;

namespace Telranor.Forms
{
  /// <summary>
  /// Interaction logic for LoadingStatusWindow.xaml
  /// </summary>
  public partial class LoadingStatusWindow : Window
  {
    public enum Status
    {
      Loading,
      LoadSuccess,
      LoadError
    }

    /// <summary>
    /// Set only by the Closed handler, so callers can stop calling SetStatus once the window is
    /// gone.
    /// </summary>
    private bool _isClosed = false;
    public bool IsClosed
    {
      get { return _isClosed; }
    }

    public LoadingStatusWindow()
    {
      this.InitializeComponent();
      this.Closed += LoadingStatusWindow_Closed;
    }

    void LoadingStatusWindow_Closed(object sender, System.EventArgs e)
    {
      _isClosed = true;
    }

    public void SetStatus(Status status)
    {
      var statusText = "";
      switch (status)
      {
        case Status.Loading:
          statusText = "Loading form.\nPlease wait...";
          _spinner.Visibility = Visibility.Visible;
          _successImage.Visibility = Visibility.Hidden;
          _errorImage.Visibility = Visibility.Hidden;
          break;

        case Status.LoadSuccess:
          statusText = "Form loaded succesfully.";
          _spinner.Visibility = Visibility.Hidden;
          _successImage.Visibility = Visibility.Visible;
          _errorImage.Visibility = Visibility.Hidden;
          Close();
          break;

        // The window stays open until OK is pressed.
        case Status.LoadError:
          statusText = "Error loading form.";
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
