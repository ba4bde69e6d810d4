/*
 * Sends a form to the email/fax forwarding folder as a PDF whose file name encodes the email
 * options, and can merge several email printers into one. Addresses come from the legacy print
 * path split into a list. The merging constructor unions the addresses of its inputs, joins their
 * labels and keeps auto-send on only when every input has it. When the joined address list is too
 * long for a file name, it is written to a side text file and that file's name takes its place in
 * the PDF name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telranor.Printing.Printers.Misc;

namespace Telranor.Printing.Printers
{
    internal class GdEmailPrinter : BasePrinter, IPrinter
    {
        /// <summary>
        /// Character limit for the joined address list inside the PDF name; the side-file writer
        /// also uses it as its retry count.
        /// </summary>
        private const int MAX_DESTINATION_LENGTH = 100;
        private List<string> _destinations = new List<string>();
        public List<string> Destinations
        {
            get { return _destinations; }
        }
        public bool AutoSend { get; set; }

        public string Details
        {
            get { return GetDetails(); }
        }

        public GdEmailPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            if (!string.IsNullOrEmpty(legacyPrinter.PrintPath))
            {
                // An empty or null print path skips the split, leaving the list empty so Details
                // shows the placeholder.
                _destinations = Conversion.StringToList(legacyPrinter.PrintPath, ";", ",");
            }

            AutoSend = legacyPrinter.AutoSend;
        }

        /// <summary>
        /// Takes identity and icon from the first printer, all labels, the distinct addresses in
        /// first-seen order, and auto-send as the AND of all inputs. An empty list returns at once,
        /// leaving Id 0, null Name and Label, and AutoSend false.
        /// </summary>
        public GdEmailPrinter(List<GdEmailPrinter> printers)
        {
            if (printers.Count == 0) return;

            Id = printers[0].Id;
            Name = printers[0].Name;
            ImagePath = printers[0].ImagePath;

            var label = "";
            // Starts true so the AND in the loop can only clear it; inputs with auto-send on, off,
            // on give off.
            AutoSend = true;
            
            foreach (var printer in printers)
            {
                label += (printer.Label + ", ");
                foreach (var destination in printer.Destinations)
                {
                    // Contains compares strings exactly, so addresses that differ only in letter
                    // case are both kept.
                    if (!_destinations.Contains(destination))
                    {
                        _destinations.Add(destination);
                    }
                }
                AutoSend = AutoSend && printer.AutoSend;
            }
            Label = label.TrimEnd(',', ' ');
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
            // No file name when the long destination list could not be written.
            if (fileToForward == null)
            {
                OnStatusChanged(this, PrinterStatus.PrintError);
                return false;
            }
            var fullPath = Path.Combine(Paths.GetEmailFaxForwardingDirectory(), fileToForward);

            var cutePdfPrinter = new CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, fullPath);
        }

        private void cutePdfPrinter_FinishedPrinting(CutePdfPrinter.PrintResult printResult)
        {
            OnStatusChanged(this, printResult.Result);
        }

        private string GetFileNameEncodedForwardingOptions(string fileToForward)
        {
            var documentType = "Form";
            var autoSend = AutoSend ? "-AutoSend" : "";
            var destinations = Conversion.ListToString(_destinations, ";");
            
            // Over 100 characters, the list is moved to a side file and only that file's name is
            // encoded, which keeps the PDF name short.
            if (destinations.Length > MAX_DESTINATION_LENGTH)
            {
                destinations = CreateDestinationListFile(destinations);
                if (destinations == null)
                {
                    return null;
                }
            }

            var timeStamp = DateTime.Now.ToString("MM_dd_yy,HH_mm_ss");
            var fileName = Path.GetFileNameWithoutExtension(fileToForward) + ".pdf";

            // Gives Form-[Email-AutoSend,<addresses or list file name>,<date>,<time>,<form
            // name>.pdf, with -AutoSend left out when off.
            return string.Format("{0}-[Email{1},{2},{3},{4}", documentType, autoSend, destinations, timeStamp, fileName);
        }

        private string CreateDestinationListFile(string destinations)
        {
            var targetFileName = "destination_list_.txt";
            var fileFullPath = Path.Combine(Paths.GetEmailFaxForwardingDirectory(), targetFileName);

            int attempt = 0;

            // An IOException, such as CreateNew meeting an existing file, triggers another pass
            // with a fresh unique path; any other exception gives up.
            do
            {
                try
                {
                    fileFullPath = Paths.GetUniquePath(fileFullPath);

                    using (var fileStream = new FileStream(fileFullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    using (var streamWriter = new StreamWriter(fileStream))
                    {
                        streamWriter.Write(destinations);
                    }

                    break;
                }
                catch (IOException)
                {
                    attempt++;
                    continue;
                }
                catch (Exception)
                {
                    return null;
                }
            } while (attempt < MAX_DESTINATION_LENGTH);

            // Only the bare name is returned, so it is meant to be looked up in the same
            // forwarding folder; null when the list could not be written.
            return attempt < MAX_DESTINATION_LENGTH ? Path.GetFileName(fileFullPath) : null;
        }

        private string GetDetails()
        {
            if (_destinations.Count == 0)
            {
                return "<no email address>";
            }

            // One address per line, for display.
            return Conversion.ListToString(_destinations, "\n");
        }
    }

}
