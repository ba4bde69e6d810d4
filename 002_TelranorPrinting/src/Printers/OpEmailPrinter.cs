/*
 * Turns a form into an email task. The form is printed to a PDF in the task drop directory under a
 * random name, and once that file appears, a JSON task file describing an email with the PDF
 * attached is written beside it. Destinations come from the legacy print path, split on ';' or
 * ','. Several of these printers can be merged into one per AutoSend value, so one job sent to
 * many of them yields at most two emails. The status goes to Printing when a job starts and then
 * follows the PDF result, or goes to PrintError for an unsupported file type or a task file that
 * cannot be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telranor.Printing.Logging;
using Telranor.Printing.Printers.Op;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Telranor.Printing.Printers
{
    class OpEmailPrinter : Misc.BasePrinter, IPrinter
    {
        #region Class members
        /// <summary>
        /// These fields are set for each form in StartPrintingForm and copied into the completion
        /// handler's closure. A later call overwrites them, so the handler never reads them
        /// directly.
        /// </summary>
        private string _originalFormFileName;
        private string _formPdfPath;
        private string _createdBy;
        private string _documentName;
        private static readonly ILog _logger = LogProvider.GetCurrentClassLogger();

        public List<string> Destinations { get { return _destinations; } }
        public bool AutoSend { get; set; }

        private List<string> _destinations = new List<string>();
        #endregion

        #region Constructor
        public OpEmailPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            // Build list of destinations
            if (!String.IsNullOrEmpty(legacyPrinter.PrintPath))
            {
                // A print path of "a;b,c" gives three destinations. Empty pieces from doubled
                // separators are kept.
                _destinations = Conversion.StringToList(legacyPrinter.PrintPath, ";", ",");
            }

            AutoSend = legacyPrinter.AutoSend;
        }

        /// <summary>
        /// Returns the input list itself when it has zero or one printer. Otherwise it builds at
        /// most two new printers, one for the AutoSend printers and one for the rest, so printers
        /// with the same AutoSend value share a single email.
        /// </summary>
        public static List<OpEmailPrinter> CombineEmailPrinters(List<OpEmailPrinter> printers)
        {
            if (printers.Count <= 1)
            {
                return printers;
            }

            List<OpEmailPrinter> combinedPrinters = new List<OpEmailPrinter>();

            // Group by AutoSend
            List<OpEmailPrinter> autoSendPrinters = printers.Where(p => p.AutoSend).ToList();
            if (autoSendPrinters.Count > 0)
            {
                combinedPrinters.Add(new OpEmailPrinter(autoSendPrinters));
            }

            List<OpEmailPrinter> manualSendPrinters = printers.Where(p => !p.AutoSend).ToList();
            if (manualSendPrinters.Count > 0)
            {
                combinedPrinters.Add(new OpEmailPrinter(manualSendPrinters));
            }

            return combinedPrinters;
        }

        /// <summary>
        /// Merge constructor. Id, name, image and AutoSend come from the first printer, labels are
        /// joined with ", ", and destinations are deduplicated in first-seen order. It calls the
        /// parameterless base constructor, so no legacy printer data is applied, and an empty list
        /// leaves a printer with no destinations.
        /// </summary>
        private OpEmailPrinter(List<OpEmailPrinter> printers)
        {
            if (printers.Count == 0)
            {
                return;
            }

            Id = printers[0].Id;
            Name = printers[0].Name;
            ImagePath = printers[0].ImagePath;
            AutoSend = printers[0].AutoSend;

            string label = "";
            foreach (OpEmailPrinter printer in printers)
            {
                // Add ',' separate label
                label = label + printer.Label + ", ";

                // Add unique destinations
                foreach (string destination in printer.Destinations)
                {
                    if (!_destinations.Contains(destination))
                    {
                        _destinations.Add(destination);
                    }
                }
            }
            // Strips the trailing ", " that the loop leaves. Labels "A" and "B" build "A, B, ",
            // which becomes "A, B". Commas or spaces at the end of the last label are trimmed too.
            Label = label.TrimEnd(new char[] { ',', ' ' });
        }
        #endregion Constructor

        #region Printing
        public bool StartPrinting(string fileToPrint, string createdBy, string documentName)
        {
            _createdBy = createdBy;
            _documentName = documentName;

            // Tell dudes that we are printing!!!
            OnStatusChanged(this, PrinterStatus.Printing);

            // Check supported file type
            Misc.FileType type = GetFileType(fileToPrint);
            // Only forms are handled. Any other file type reports PrintError and returns false
            // without starting a job.
            switch (type)
            {
                case Misc.FileType.Form:
                    return StartPrintingForm(fileToPrint);
            }

            // Couldnt print the file, cause it cannot be printed here!
            OnStatusChanged(this, PrinterStatus.PrintError);
            return false;
        }

        private bool StartPrintingForm(string sourceFormPath)
        {
            // Determine output file name and path
            string targetPdfDirectory = Paths.GetOpTaskDropDirectory();
            if (!Directory.Exists(targetPdfDirectory))
            {
                Directory.CreateDirectory(targetPdfDirectory);
            }

            // The attachment keeps the form's own name ("Report.gdf" becomes "Report.pdf"), while
            // the file on disk gets a GUID name, so separate jobs do not write to the same path.
            _originalFormFileName = Path.GetFileNameWithoutExtension(sourceFormPath) + ".pdf";

            // Printer will use GUID as output pdf name
            _formPdfPath = Path.Combine(targetPdfDirectory, Guid.NewGuid().ToString() + ".pdf");

            Misc.CutePdfPrinter cutePdfPrinter = new Misc.CutePdfPrinter();
            // The job keeps its own values, since the next form printed here sets the fields anew
            // before this one has finished.
            string formPdfPath = _formPdfPath, originalFormFileName = _originalFormFileName, createdBy = _createdBy, documentName = _documentName;
            cutePdfPrinter.FinishedPrinting += printResult => cutePdfPrinter_FinishedPrinting(printResult, formPdfPath, originalFormFileName, createdBy, documentName);
            _logger.Info("Printing pdf file using GdPdfPrinter: " + _formPdfPath);
            // The return value only says whether the job started. The final status arrives later
            // through the FinishedPrinting handler.
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, _formPdfPath);
        }

        /// <summary>
        /// The task file is written only after the PDF appears. If it never does, the status still
        /// follows printResult even though no task was created. A task file that cannot be written
        /// gives PrintError.
        /// </summary>
        private async void cutePdfPrinter_FinishedPrinting(Misc.CutePdfPrinter.PrintResult printResult, string formPdfPath, string originalFormFileName, string createdBy, string documentName)
        {
            // Only a successful print waits for the PDF. A failed one goes straight to reporting
            // its result.
            if (printResult.Result)
            {
                if (await WaitForFileCreationAsync(formPdfPath, 10))
                {
                    _logger.Info("Found pdf file printed using GdPdfPrinter: " + formPdfPath);
                    try
                    {
                        CreateOpTaskDropFile(formPdfPath, originalFormFileName, createdBy, documentName);
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException("Could not create OpTaskFile for " + formPdfPath, e);
                        printResult.Result = false;
                    }
                }
                else
                {
                    _logger.Error("Could not find pdf file printed using GdPdfPrinter: " + formPdfPath);
                }
            }

            OnStatusChanged(this, printResult.Result);
        }

        private async Task<bool> WaitForFileCreationAsync(string filePath, int timeoutInSeconds)
        {
            _logger.Info("Looking for pdf file printed using GdPdfPrinter: " + filePath);
            // Checks once per second. A timeout of 10 gives at most 10 existence checks and about
            // 10 seconds of delay, and the last delay is not followed by a check. A timeout of
            // zero or less returns false without checking.
            int retries = timeoutInSeconds;
            while (retries > 0)
            {
                if (File.Exists(filePath))
                {
                    return true;
                }
                else
                {
                    await Task.Delay(1000);
                    retries--;
                }
            }
            return false;
        }
        #endregion Printing
        
        public string Details { get { return GetDetails(); } }

        private string GetDetails()
        {
            // Shown when nothing was configured or the merged list ended up empty. Otherwise the
            // addresses are listed one per line.
            if (_destinations.Count == 0)
            {
                return "<no email address>";
            }

            return Conversion.ListToString(_destinations);
        }

        private void CreateOpTaskDropFile(string formPdfPath, string originalFormFileName, string createdBy, string documentName)
        {
            // The same GUID names the task file and fills its Guid field, so the file and its
            // contents can be matched.
            string guid = Guid.NewGuid().ToString();

            // To refers to this printer's destination list itself. Subject falls back to "Form"
            // when documentName is null. The attachment points at the GUID-named PDF but carries
            // the name derived from the form.
            OpTaskFile opTaskFile = new OpTaskFile
            {
                Guid = guid,
                CreatedTime = DateTime.UtcNow,
                CreatedBy = createdBy,
                CreateEmail = new CreateEmail
                {
                    To = _destinations,
                    Cc = null,
                    Bcc = null,
                    Subject = documentName ?? "Form",
                    Body = null,
                    Attachments = new List<Attachment>
                    {
                        new Attachment
                        {
                            Path = formPdfPath,
                            OriginalFileName = originalFormFileName,
                            AutoDelete = true
                        }
                    },
                    AutoSend = AutoSend
                }
            };

            string filename = "task_" + guid + ".json";

            string opTaskFilePath = Path.Combine(Paths.GetOpTaskDropDirectory(), filename);

            // Camel-case naming writes properties such as CreatedTime as "createdTime" in the
            // JSON.
            string json = JsonConvert.SerializeObject(opTaskFile, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.Indented
            });
            // Overwrites any file with that name. A write failure throws back to the completion
            // handler, which turns it into a failed result.
            File.WriteAllText(opTaskFilePath, json);
            _logger.Info("Created OpTaskFile at " + opTaskFilePath + " with contents: " + json);
        }
    }
}
