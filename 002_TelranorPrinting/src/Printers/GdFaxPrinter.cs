/*
 * Sends a form to the email/fax forwarding folder as a PDF whose file name carries the fax job
 * options: document type, an optional auto-send flag, the fax number list, a timestamp and the
 * form's name. The form viewer prints the form to that path through the virtual PDF printer on a
 * background worker. The finish callback then turns the boolean result into a PrintSuccess or PrintError
 * status.
 */
using System;
using System.IO;
using Telranor.Printing.Printers.Misc;

namespace Telranor.Printing.Printers
{
    internal class GdFaxPrinter : BasePrinter, IPrinter
    {
        private string _destination;
        private bool _autoSend { get; set; }

        public string Details
        {
            get
            {
                if (!string.IsNullOrEmpty(_destination))
                {
                    return _destination;
                }
                else
                {
                    return "<no fax #>";
                }
            }
        }

        public GdFaxPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            _destination = legacyPrinter.PrintPath;
            _autoSend = legacyPrinter.AutoSend;
        }

        public bool StartPrinting(string fileToPrint, string createdBy, string documentName)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            if (GetFileType(fileToPrint) == FileType.Form)
            {
                return StartPrintingForm(fileToPrint);
            }
            else
            {
                OnStatusChanged(this, PrinterStatus.PrintError);
                return false;
            }
        }

        private bool StartPrintingForm(string sourceFormPath)
        {
            var fileToForward = GetFileNameEncodedForwardingOptions(sourceFormPath);
            var fullPath = Path.Combine(Paths.GetEmailFaxForwardingDirectory(), fileToForward);

            var cutePdfPrinter = new CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            // Returns whether the PDF job was queued, not whether the PDF was produced.
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, fullPath);
        }

        private void cutePdfPrinter_FinishedPrinting(CutePdfPrinter.PrintResult printResult)
        {
            OnStatusChanged(this, printResult.Result);
        }

        private string GetFileNameEncodedForwardingOptions(string fileToForward)
        {
            var documentType = "Form";
            var autoSend = _autoSend ? "-AutoSend" : "";
            // Commas separate the fields of the name, so commas inside the number list are
            // escaped: 555-1234,555-9999 becomes 555-1234{comma}555-9999.
            var destinations = _destination.Replace(",", "{comma}");
            var timeStamp = DateTime.Now.ToString("MM_dd_yy,HH_mm_ss");
            var fileName = Path.GetFileNameWithoutExtension(fileToForward) + ".pdf";

            // Gives Form-[Fax-AutoSend,<numbers>,<date>,<time>,<form name>.pdf, with -AutoSend
            // left out when off; the comma in the time format splits the timestamp into two
            // fields.
            return string.Format("{0}-[Fax{1},{2},{3},{4}", documentType, autoSend, destinations, timeStamp, fileName);
        }
    }
}
