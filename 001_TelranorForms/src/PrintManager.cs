/*
 * Prints a form by building a WPF FixedDocument with one fixed page per form page, then either
 * shows it in a print preview window or sends it to a named printer. Print stores the form in a
 * field that the page-building and naming helpers read, so they are valid only during that call.
 * Each page is cloned together with the containers located on it and centered on the printable
 * area. On Windows 10, Windows 11 or an unrecognized system, each page also gets an extra
 * container placed off the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Printing;
using NLog;

namespace Telranor.Forms
{
    internal class PrintManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public void Print(FormControl form, string printerName = "", string printerServer = "")
        {
            _form = form;

            string documentName = GetPrintDocumentName();

            // All failures, including an unknown printer or server, are logged and swallowed, so
            // the caller gets no error back.
            try
            {
                PrintDialog printDialog = new PrintDialog();
                FixedDocument fixedDocument = GenerateFixedDocument(printDialog);

                // An empty printer name shows the preview window instead of printing directly.
                if (string.IsNullOrEmpty(printerName))
                {
                    ShowPrintPreview(printDialog, documentName, fixedDocument);
                }
                else
                {
                    Print(printerName, printerServer, printDialog, fixedDocument, documentName);
                }
            }
            catch (Exception exception)
            {
                _logger.ErrorException($"Error printing document '{documentName}' " +
                    $"to printer '{printerName}' (printer server: '{printerServer}')", exception);
            }
        }

        private void ShowPrintPreview(PrintDialog printDialog, string documentName, FixedDocument fixedDocument)
        {
            PrintPreviewWindow previewWindow = new PrintPreviewWindow(printDialog, documentName)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                Document = fixedDocument
            };

            previewWindow.ShowDialog();
        }

        private void Print(string printerName, string printerServer, PrintDialog printDialog,
            FixedDocument fixedDocument, string documentName)
        {
            if (printerServer == "")
            {
                printerServer = null;
            }

            // The server and queue are disposed once PrintDocument returns.
            using (PrintServer printServer = new PrintServer(printerServer))
            using (PrintQueue printQueue = new PrintQueue(printServer, printerName))
            {
                printDialog.PrintQueue = printQueue;
                printDialog.PrintDocument(fixedDocument.DocumentPaginator, documentName);
            }
        }

        private FixedDocument GenerateFixedDocument(PrintDialog printDialog)
        {
            FixedDocument fixedDocument = new FixedDocument();

            try
            {
                // The printable area comes from the dialog's default print ticket; reading it can
                // throw, and the fallback below covers that case.
                fixedDocument.DocumentPaginator.PageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
            }
            catch (Exception exception)
            {
                _logger.ErrorException("Error setting document paginator size with default PrintTicket. Using default page size (8.5 x 11)", exception);
                fixedDocument.DocumentPaginator.PageSize = new Size(816, 1056); //Default page size (8.5 x 11 @ 96dpi)
            }

            foreach (PageControl page in _form.Pages)
            {
                FixedPage fixedPage = new FixedPage();
                fixedPage.Width = fixedDocument.DocumentPaginator.PageSize.Width;
                fixedPage.Height = fixedDocument.DocumentPaginator.PageSize.Height;

                PageControl clonedPage = ClonePage(page);

                // Centers the original page on the paper. A 700-wide page on 816-wide paper gets
                // 58 on each side, while a page larger than the paper gets 0 rather than a
                // negative margin.
                double horizontalOffset = Math.Max((fixedPage.Width - page.Width) / 2, 0);
                double verticalOffset = Math.Max((fixedPage.Height - page.Height) / 2, 0);

                fixedPage.Margin = new Thickness(horizontalOffset, verticalOffset, horizontalOffset, verticalOffset);
                fixedPage.Children.Add(clonedPage);

                PageContent pageContent = new PageContent();
                ((IAddChild)pageContent).AddChild(fixedPage);
                fixedDocument.Pages.Add(pageContent);
            }

            return fixedDocument;
        }

        private string GetPrintDocumentName()
        {
            string name = _form.GetFormName();
            if (string.IsNullOrEmpty(name))
            {
                name = "Form";
            }

            return name;
        }

        private PageControl ClonePage(PageControl page)
        {
            PageControl clonedPage = page.CloneForPrint();
            ApplyWin10PrintWorkaround(clonedPage);

            // Containers are positioned in form coordinates, so subtracting page.Top places each
            // clone relative to its own page. FieldValues is copied from the original after the
            // clone is added to the canvas.
            foreach (ContainerControl container in _form.GetContainersLocatedOnPage(page))
            {
                var clonedContainer = container.CloneForPrint();
                clonedContainer.Top -= page.Top;

                clonedPage._canvas.Children.Add(clonedContainer);
                clonedContainer.FieldValues = container.FieldValues;
            }

            return clonedPage;
        }

        private void ApplyWin10PrintWorkaround(PageControl page)
        {
            var os = Os.GetOs();

            // Unknown is grouped with Windows 10 and 11, so the extra container is added unless
            // the system is identified as another version.
            if (os == Os.OsTypes.Windows10 ||
                os == Os.OsTypes.Unknown ||
                os == Os.OsTypes.Windows11)
            {
                // Adds a 1e-06 by 1e-06 text box container at (-100, -100), outside the page and
                // too small to show any content; the method name ties it to printing on these
                // systems.
                var containerFactory = new ContainerFactory(null);

                var containerControl = containerFactory.CreateContainer(ContainerControl.Types.TextBox);
                containerControl.Top = -100;
                containerControl.Left = -100;
                containerControl.Width = 1e-06;
                containerControl.Height = 1e-06;
                page._canvas.Children.Add(containerControl);  
            }
        }

        private FormControl _form;
    }
}
