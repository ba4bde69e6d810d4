/*
 * Shows a paginated document in a viewer and prints it through a PrintDialog that the caller
 * supplies. The constructor stores the dialog and job name, fits the window into the screen work
 * area and hooks Loaded. ShowPrintDialog is reached from Loaded or from the command binding, and
 * it prints and closes the window when the user confirms.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Telranor.Forms
{
    public partial class PrintPreviewWindow : Window
    {
        /// <summary>
        /// The caller's dialog instance, reused for every print attempt made from this window.
        /// </summary>
        private PrintDialog _printDialog;
        /// <summary>
        /// Job name passed to PrintDocument.
        /// </summary>
        private string _documentName;

        public IDocumentPaginatorSource Document
        {
            get { return _documentViewer.Document; }
            set { _documentViewer.Document = value; }
        }

        public PrintPreviewWindow(PrintDialog printDialog, string documentName)
        {
            InitializeComponent();
            _printDialog = printDialog;
            _documentName = documentName;

            // Shrinks the size set in XAML to the desktop work area so the window fits on screen;
            // width and height are clamped independently.
            Size workAreaSize = new Size(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
            if (this.Width > workAreaSize.Width)
            {
                this.Width = workAreaSize.Width;
            }
            if (this.Height > workAreaSize.Height)
            {
                this.Height = workAreaSize.Height;
            }

            this.Loaded += PrintPreviewWindow_Loaded;
        }

        private void PrintPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // With the preview skipped, the print dialog opens as soon as the window has loaded.
            if (Settings.SkipPrintPreviewDialog)
            {
                ShowPrintDialog();
            }
        }

        private void ShowPrintDialog()
        {
            // Nothing happens without a document. A cancelled dialog leaves the preview open, and
            // only a confirmed print closes it.
            if (Document != null)
            {
                if (_printDialog.ShowDialog() == true)
                {
                    _printDialog.PrintDocument(Document.DocumentPaginator, _documentName);
                    Close();
                }
            }
        }

        /// <summary>
        /// Routed commands raise PreviewExecuted before Executed, so the print dialog opens from
        /// this handler.
        /// </summary>
        private void CommandBinding_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ShowPrintDialog();
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }
    }
}
