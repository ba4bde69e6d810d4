/*
 * Shows the printer library's overall print status the way LoadingStatusWindow shows a load: a spinner
 * while printing, success closes the window at once, an error leaves it open for the user to dismiss with OK.
 */
namespace Telranor.Forms
{
  public class PrintStatusWindow : LoadingStatusWindow
  {
    public new enum Status
    {
      Printing,
      PrintSuccess,
      PrintError
    }

    public void SetStatus(Status status)
    {
      SetStatus((LoadingStatusWindow.Status)status);
      switch (status)
      {
        case Status.Printing:
          _statusTextBlock.Text = "Printing form.\nPlease wait...";
          break;

        case Status.PrintSuccess:
          _statusTextBlock.Text = "Form printed successfully.";
          break;

        case Status.PrintError:
          _statusTextBlock.Text = "Error printing form.";
          break;
      }
    }
  }
}
