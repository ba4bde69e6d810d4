/*
 * Wraps legacy printer definitions in printer objects that turn form files (.gdf/.gdt) into
 * output: a PDF file, an e-Bridge forwarding job, a fax or e-mail forwarding file, or a job on a
 * Windows printer. Each non-group printer's StartPrinting first sets Printing and rejects non-form
 * files with PrintError. It then hands the job to a BackgroundWorker, whose completion sets
 * Printed or PrintError through BasePrinter and raises StatusChanged. The PDF-based printers go
 * through CutePdfPrinter, which holds a named mutex while it points the "GD PDF" printer's
 * per-user registry output path at the target file, runs the form viewer with a print action, and
 * restores the old path. WindowsPrinter runs the same viewer directly on a pool of workers, and
 * GroupPrinter sends one file to all its children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.ComponentModel;
using System.Threading;

namespace Telranor.Printing
{
    #region PrintResult
    /// <summary>
    /// Outcome of one WindowsPrinter job, built on the worker thread and read back in the
    /// completion handler to decide between Printed and PrintError.
    /// </summary>
    public class PrintResult
    {
        public IPrinter Printer { get; set; }
        public bool Result { get; set; }
    }
    #endregion

    #region BasePrinter

    /// <summary>
    /// Shared state for every concrete printer: identity copied from the LegacyPrinter, one Status
    /// per printer instance, and the StatusChanged event that reports changes to it.
    /// </summary>
    internal class BasePrinter
    {
        public event StatusChangedHandler StatusChanged;
        /// <summary>
        /// Setting this property directly changes the value without raising StatusChanged; only
        /// OnStatusChanged raises the event.
        /// </summary>
        public PrinterStatus Status { get; set; }
        /// <summary>
        /// Raises StatusChanged only when the status really changes. Because one Status is shared
        /// by all jobs on a printer, two jobs that both finish successfully produce one event: the
        /// first moves Printing to Printed, and the second finds Printed already set and stays
        /// silent.
        /// </summary>
        protected void OnStatusChanged(IPrinter printer, PrinterStatus newStatus)
        {
            if (Status != newStatus)
            {
                Status = newStatus;

                if (StatusChanged != null)
                {
                    StatusChanged(printer);
                }
            }
        }

        /// <summary>
        /// Maps a job's boolean outcome onto the two final states, true to Printed and false to
        /// PrintError.
        /// </summary>
        protected void OnStatusChanged(IPrinter printer, bool success)
        {
            OnStatusChanged(printer, success ? PrinterStatus.Printed : PrinterStatus.PrintError);
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string ImagePath { get; set; }

        protected BasePrinter()
        {
            Status = PrinterStatus.Idle;
        }

        /// <summary>
        /// Chains to the parameterless constructor so Status starts as Idle before the legacy
        /// fields are copied.
        /// </summary>
        protected BasePrinter(LegacyPrinter legacyPrinter)
            : this()
        {
            Id = legacyPrinter.Id;
            Name = legacyPrinter.Name;
            Label = legacyPrinter.Label;
            ImagePath = GetNewIcon(legacyPrinter.IconPath);
        }

        /// <summary>
        /// Only .gdf and .gdt count as forms, compared after lower-casing, so "Report.GDF" is a
        /// Form. A name without an extension gives an empty string and falls through to Unknown.
        /// </summary>
        protected FileType GetFileType(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            if (extension != null)
                extension = extension.ToLower();

            if (extension == ".gdf" ||
                extension == ".gdt")
            {
                return FileType.Form;
            }

            return FileType.Unknown;
        }

        /// <summary>
        /// Maps the legacy .ico file name, by suffix and case-sensitively, to a bundled 128x128 PNG
        /// path. Any icon it does not recognise is returned unchanged.
        /// </summary>
        private string GetNewIcon(string legacyIcon)
        {
            if (legacyIcon.EndsWith("Adobe.ico"))
            {
                return "Resources/Images/adobe_pdf_128x128.png";
            }

            if (legacyIcon.EndsWith("Email.ico"))
            {
                return "Resources/Images/email_128x128.png";
            }

            // This test must stay ahead of the "printer.ico" test. "e-net_messenger_printer.ico"
            // also ends with "printer.ico" and would otherwise get the plain printer image.
            if (legacyIcon.EndsWith("e-net_messenger_printer.ico") ||
                legacyIcon.EndsWith("e-net_white.ico") ||
                legacyIcon.EndsWith("e-NetMessenger.ico"))
            {
                return "Resources/Images/e_bridge_128x128.png";
            }

            if (legacyIcon.EndsWith("Fax.ico"))
            {
                return "Resources/Images/fax_128x128.png";
            }

            if (legacyIcon.EndsWith("printer.ico"))
            {
                return "Resources/Images/printer_128x128.png";
            }

            if (legacyIcon.EndsWith("printer_group.ico"))
            {
                return "Resources/Images/group_128x128.png";
            }

            if (legacyIcon.EndsWith("muse.ico"))
            {
                return "Resources/Images/muse_128x128.png";
            }

            return legacyIcon;
        }
    }

    #endregion

    #region GroupPrinter 
    internal partial class GroupPrinter : BasePrinter, IGroupPrinter, IPrinter
    {
        /// <summary>
        /// The list is exposed directly, so callers fill the group by adding to it; the group
        /// itself never adds children.
        /// </summary>
        public List<IPrinter> ChildPrinters { get { return _childPrinters; } }

        public string Details { get { return string.Format("{0} Items", ChildPrinters.Count); } }

        private List<IPrinter> _childPrinters = new List<IPrinter>();
    }
    #endregion

    #region GroupPrinter 

    partial class GroupPrinter
    {
        public GroupPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            _childPrinters = new List<IPrinter>();
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp;, so every child is started even after one fails. The
        /// result is true only if all children report a successful start, and an empty group
        /// returns true. The group's own Status is never changed here.
        /// </summary>
        public bool StartPrinting(string fileToPrint)
        {
            bool result = true;
            foreach (var childPrinter in ChildPrinters)
            {
                result &= childPrinter.StartPrinting(fileToPrint);
            }

            return result;
        }
    }

    #endregion

    #region GdPdfPrinter
    internal partial class GdPdfPrinter : BasePrinter, IPrinter
    {
        public string Details { get { return GetDetails(); } }

        /// <summary>
        /// Both fields stay empty when the legacy print path is blank. An empty file name later
        /// makes StartPrintingForm derive the PDF name from the source form.
        /// </summary>
        private string _targetPdfDirectory = "";
        private string _targetPdfFileName = "";
    }
    #endregion

    #region GdPdfPrinter

    partial class GdPdfPrinter
    {
        public GdPdfPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            // Splits the legacy print path into a target directory and an optional fixed file
            // name.
            string path = legacyPrinter.PrintPath;
            if (string.IsNullOrEmpty(path))
                return;

            // A path with no extension is treated as a folder. Adding a trailing backslash makes
            // GetFileName return "" and GetDirectoryName return the whole folder. For example,
            // "C:\Out" becomes "C:\Out\", giving the directory "C:\Out" and the file name "".
            // "C:\Out\a.pdf" gives "C:\Out" and "a.pdf".
            if (string.IsNullOrEmpty(Path.GetExtension(path)) && !path.EndsWith("\\"))
                path += "\\";

            _targetPdfDirectory = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root such as "C:\", so the root itself becomes
            // the directory.
            if (_targetPdfDirectory == null)
                _targetPdfDirectory = Path.GetPathRoot(path);

            _targetPdfFileName = Path.GetFileName(path);
        }

        public bool StartPrinting(string fileToPrint)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            FileType fileType = GetFileType(fileToPrint);
            if (fileType == FileType.Form)
                return StartPrintingForm(fileToPrint, _targetPdfDirectory, _targetPdfFileName);

            OnStatusChanged(this, PrinterStatus.PrintError);
            return false;
        }

        /// <summary>
        /// For example, source "C:\f\Invoice.gdf" with no fixed name gives "Invoice.pdf" in the
        /// target directory. A new CutePdfPrinter is created per job, so its single worker is never
        /// busy here, and its FinishedPrinting event later completes this printer's status.
        /// </summary>
        private bool StartPrintingForm(string sourceFormPath, string targetPdfDirectory, string targetPdfFileName)
        {
            if (string.IsNullOrEmpty(targetPdfFileName))
                targetPdfFileName = Path.GetFileNameWithoutExtension(sourceFormPath) + ".pdf";

            var targetPdfPath = Path.Combine(targetPdfDirectory, targetPdfFileName);

            var cutePdfPrinter = new CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, targetPdfPath);
        }

        private void cutePdfPrinter_FinishedPrinting(CutePdfPrinter.PrintResult printResult)
        {
            OnStatusChanged(this, printResult.Result);
        }

        private string GetDetails()
        {
            if (_targetPdfDirectory != null && _targetPdfFileName != null)
            {
                return Path.Combine(_targetPdfDirectory, _targetPdfFileName);
            }
            return null;
        }
    }
    #endregion

    #region EbridgePrinter
    internal partial class EbridgePrinter : BasePrinter, IPrinter
    {
        /// <summary>
        /// The raw legacy print path is copied unchanged into the forwarding file's destinations
        /// element.
        /// </summary>
        private string _destinations { get; set; }
        private bool _autoSend { get; set; }

        public string Details
        {
            get
            {
                if (!string.IsNullOrEmpty(_destinations))
                    return _destinations;
                return "<no destinations>";
            }
        }

        private const int CURRENT_FORWARDING_INFO_VERSION = 4;
        /// <summary>
        /// Holds the document being built. CreateForwardingInfoFile replaces it on each call, and
        /// AddChildNode writes into whatever it holds, so the two must run in that order.
        /// </summary>
        private XmlDocument xmlDocument = null;
    }
    #endregion

    #region EbridgePrinter
    partial class EbridgePrinter
    {
        public EbridgePrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            _destinations = legacyPrinter.PrintPath;
            _autoSend = legacyPrinter.AutoSend;
        }

        public bool StartPrinting(string fileToPrint)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            FileType fileType = GetFileType(fileToPrint);
            if (fileType == FileType.Form)
                return StartPrintingForm(fileToPrint);

            OnStatusChanged(this, PrinterStatus.PrintError);
            return false;
        }

        /// <summary>
        /// The PDF is written into the e-Net Messenger forwarding folder under the form's base name
        /// plus ".pdf". CutePdfPrinter may still adjust that path to make it unique.
        /// </summary>
        private bool StartPrintingForm(string sourceFormPath)
        {
            string targetPdfFileName = Path.GetFileNameWithoutExtension(sourceFormPath) + ".pdf";
            string targetPdfPath = Path.Combine(GetEnetForwardingDirectory(), targetPdfFileName);

            var cutePdfPrinter = new CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, targetPdfPath);
        }

        /// <summary>
        /// The forwarding XML is written only after a successful PDF, using the path CutePdfPrinter
        /// reports back. That path is the final one chosen after the uniqueness adjustment. A
        /// failed PDF or a failed save both end in PrintError.
        /// </summary>
        private void cutePdfPrinter_FinishedPrinting(CutePdfPrinter.PrintResult printResult)
        {
            bool success = false;
            if (printResult.Result)
            {
                success = CreateForwardingInfoFile(printResult.TargetPdfPath);
            }

            OnStatusChanged(this, success);
        }

        private string GetEnetForwardingDirectory()
        {
            return Path.Combine(Paths.GetGdProgramDataDirectory(), "e-Net\\Messenger\\Forwarding");
        }

        /// <summary>
        /// Builds a document with an XML declaration and one forwarding_info root holding version
        /// 4, the destinations, the PDF path, fixed delete_when_done=YES and document_type=FORM,
        /// and auto_send YES/NO. Any exception while saving returns false.
        /// </summary>
        private bool CreateForwardingInfoFile(string fileToForward)
        {
            xmlDocument = CreateXmlDocument();
            // With no parent node, the element is appended to the document itself and so becomes
            // the root. It must come after the declaration added by CreateXmlDocument.
            var forwardingInfo = AddChildNode("forwarding_info", null);
            AddChildNode("version", forwardingInfo, CURRENT_FORWARDING_INFO_VERSION.ToString());
            AddChildNode("destinations", forwardingInfo, _destinations);
            AddChildNode("file_to_forward", forwardingInfo, fileToForward);
            AddChildNode("delete_when_done", forwardingInfo, "YES");
            AddChildNode("document_type", forwardingInfo, "FORM");
            AddChildNode("auto_send", forwardingInfo, _autoSend ? "YES" : "NO");

            try
            {
                xmlDocument.Save(GetForwardingInfoPath());
            }
            catch
            {
                return false;
            }
            return true;
        }

        private string GetForwardingInfoPath()
        {
            // The name is "forwarding_info__" plus Paths.GetTimeStamp() plus ".xml", passed
            // through Paths.GetUniquePath inside the forwarding folder.
            string fileName = string.Format("{0}__{1}.xml", "forwarding_info", Paths.GetTimeStamp());
            return Paths.GetUniquePath(Path.Combine(GetEnetForwardingDirectory(), fileName));
        }

        private XmlDocument CreateXmlDocument()
        {
            // Create an XML declaration. 
            XmlDocument xmlDocument = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDocument.AppendChild(xmldecl);
            return xmlDocument;
        }

        /// <summary>
        /// Creates the element from the current xmlDocument. InnerText is set only when a value is
        /// given, so a null value leaves an empty element.
        /// </summary>
        private XmlNode AddChildNode(string nodeName, XmlNode parentNode = null, string value = null)
        {
            XmlElement childElement = xmlDocument.CreateElement(nodeName);
            if (parentNode == null)
                xmlDocument.AppendChild(childElement);
            else
                parentNode.AppendChild(childElement);

            if (value != null)
                childElement.InnerText = value;

            return childElement;
        }
    }
    #endregion

    #region GdFaxPrinter
    internal partial class GdFaxPrinter : BasePrinter, IPrinter
    {
        private bool _autoSend { get; set; }

        /// <summary>
        /// The fax number or numbers taken from the legacy print path. Details falls back to a
        /// placeholder when it is empty.
        /// </summary>
        private string _destination;

        public string Details
        {
            get
            {
                if (!string.IsNullOrEmpty(_destination))
                    return _destination;
                return "<no fax #>";
            }
        }
    }

    partial class GdFaxPrinter
    {
        public GdFaxPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            _destination = legacyPrinter.PrintPath;
            _autoSend = legacyPrinter.AutoSend;
        }

        public bool StartPrinting(string fileToPrint)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            FileType fileType = GetFileType(fileToPrint);
            if (fileType == FileType.Form)
                return StartPrintingForm(fileToPrint);

            OnStatusChanged(this, PrinterStatus.PrintError);
            return false;
        }

        /// <summary>
        /// The PDF is written straight into the shared e-mail/fax forwarding folder. Its file name
        /// itself carries the fax options, so no separate info file is created.
        /// </summary>
        private bool StartPrintingForm(string sourceFormPath)
        {
            string forwardingFileName = GetFileNameEncodedForwardingOptions(sourceFormPath);
            string forwardingFilePath = Path.Combine(Paths.GetEmailFaxForwardingDirectory(), forwardingFileName);

            var cutePdfPrinter = new CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, forwardingFilePath);
        }

        private void cutePdfPrinter_FinishedPrinting(CutePdfPrinter.PrintResult printResult)
        {
            OnStatusChanged(this, printResult.Result);
        }

        /// <summary>
        /// Builds "Form-[Fax" plus an optional "-AutoSend", then comma-separated destinations, a
        /// "MM_dd_yy,HH_mm_ss" timestamp and the form's base name with ".pdf". For example,
        /// destinations "123,456" with auto-send give
        /// "Form-[Fax-AutoSend,123{comma}456,&lt;timestamp&gt;,Invoice.pdf".
        /// </summary>
        private string GetFileNameEncodedForwardingOptions(string fileToForward)
        {
            string fileType = "Form";
            string autoSend = _autoSend ? "-AutoSend" : "";
            // Commas inside the destination list are replaced with "{comma}" so they cannot be
            // read as the separators between fields of the name.
            string destinations = _destination.Replace(",", "{comma}");
            string timestamp = DateTime.Now.ToString("MM_dd_yy,HH_mm_ss");

            string sourceFileName = Path.GetFileNameWithoutExtension(fileToForward) + ".pdf";

            return string.Format("{0}-[Fax{1},{2},{3},{4}", fileType,
                autoSend, destinations, timestamp, sourceFileName);
        }
    }
    #endregion

    #region GdEmailPrinter
    internal partial class GdEmailPrinter : BasePrinter, IPrinter
    {
        /// <summary>
        /// Also used as the retry limit in CreateDestinationListFile.
        /// </summary>
        private const int MAX_DESTINATION_LENGTH = 100;

        public List<string> Destinations { get { return _destinations; } }
        public bool AutoSend { get; set; }

        public string Details { get { return GetDetails(); } }

        private List<string> _destinations = new List<string>();
    }
    #endregion

    #region GdEmailPrinter
    partial class GdEmailPrinter
    {
        public GdEmailPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            if (!string.IsNullOrEmpty(legacyPrinter.PrintPath))
            {
                // The legacy path is split into addresses with ";" as the separator; the extra ","
                // argument is handled by Conversion.StringToList.
                _destinations = Conversion.StringToList(legacyPrinter.PrintPath, ";", new[] { "," });
            }
            AutoSend = legacyPrinter.AutoSend;
        }

        /// <summary>
        /// Merges several e-mail printers into one. Id, Name and ImagePath come from the first
        /// printer, and the labels are joined with ", ". Destinations are merged with exact,
        /// case-sensitive de-duplication in first-seen order. AutoSend stays true only if every
        /// printer has it. An empty list leaves an Idle printer with default values.
        /// </summary>
        public GdEmailPrinter(List<GdEmailPrinter> printers)
        {
            if (printers.Count == 0)
                return;

            this.Id = printers[0].Id;
            this.Name = printers[0].Name;
            this.ImagePath = printers[0].ImagePath;
            String label = "";
            AutoSend = true;
            foreach (var printer in printers)
            {
                label += printer.Label + ", ";
                foreach (var destination in printer.Destinations)
                {
                    if (!_destinations.Contains(destination))
                        _destinations.Add(destination);
                }
                AutoSend &= printer.AutoSend;
            }
            // Removes the final ", ". Labels "A" and "B" give "A, B, " and then "A, B". Any
            // trailing commas or spaces of the last label are trimmed too.
            this.Label = label.TrimEnd(new[] { ',', ' ' });
        }

        public bool StartPrinting(string fileToPrint)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            FileType fileType = GetFileType(fileToPrint);
            if (fileType == FileType.Form)
                return StartPrintingForm(fileToPrint);

            OnStatusChanged(this, PrinterStatus.PrintError);
            return false;
        }

        /// <summary>
        /// A null file name means the long destination list could not be written to its side file.
        /// The job then fails at once with PrintError, and no PDF is produced.
        /// </summary>
        private bool StartPrintingForm(string sourceFormPath)
        {
            string forwardingFileName = GetFileNameEncodedForwardingOptions(sourceFormPath);
            if (forwardingFileName == null)
            {
                OnStatusChanged(this, PrinterStatus.PrintError);
                return false;
            }
            string forwardingFilePath = Path.Combine(Paths.GetEmailFaxForwardingDirectory(), forwardingFileName);

            var cutePdfPrinter = new CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, forwardingFilePath);
        }

        private void cutePdfPrinter_FinishedPrinting(CutePdfPrinter.PrintResult printResult)
        {
            OnStatusChanged(this, printResult.Result);
        }

        /// <summary>
        /// Uses the same name layout as the fax printer, but with "Email" and with ";"-joined
        /// destinations. If the joined list exceeds 100 characters, it is written to a text file in
        /// the forwarding folder, and only that file's name is put into the forwarding name.
        /// </summary>
        private string GetFileNameEncodedForwardingOptions(string fileToForward)
        {
            string fileType = "Form";
            string autoSend = AutoSend ? "-AutoSend" : "";
            string destinations = Conversion.ListToString(_destinations, ";");
            if (destinations.Length > MAX_DESTINATION_LENGTH)
                destinations = CreateDestinationListFile(destinations);
            if (destinations == null)
                return null;

            string timestamp = DateTime.Now.ToString("MM_dd_yy,HH_mm_ss");

            string sourceFileName = Path.GetFileNameWithoutExtension(fileToForward) + ".pdf";

            return string.Format("{0}-[Email{1},{2},{3},{4}", fileType,
                autoSend, destinations, timestamp, sourceFileName);
        }

        /// <summary>
        /// The base name is "destination_list_.txt", adjusted by Paths.GetUniquePath on each
        /// attempt. CreateNew throws IOException when the file already exists, which triggers
        /// another attempt, up to 100. Any other exception gives null at once. On success only the
        /// bare file name is returned, since it lives in the same folder as the forwarding file.
        /// </summary>
        private string CreateDestinationListFile(string destinations)
        {
            const string PRE_TIMESTAMP = "destination_list_";
            const string POST_TIMESTAMP = ".txt";
            string fileName = PRE_TIMESTAMP + POST_TIMESTAMP;
            string path = Path.Combine(Paths.GetEmailFaxForwardingDirectory(), fileName);

            int tryToCreate = 0;
            do
            {
                try
                {
                    path = Paths.GetUniquePath(path);

                    using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    {
                        using (var sw = new StreamWriter(fs))
                        {
                            sw.Write(destinations);
                        }
                    }
                    break;
                }
                catch (IOException) // if directory or file exist
                {
                    tryToCreate++;
                }
                catch (Exception)
                {
                    return null;
                }

            } while (tryToCreate < MAX_DESTINATION_LENGTH);

            // Reaches the limit only after 100 IOExceptions in a row; in that case no file name is
            // returned.
            return tryToCreate < MAX_DESTINATION_LENGTH ? Path.GetFileName(path) : null;
        }

        /// <summary>
        /// Shows one address per line, or a placeholder when there are none.
        /// </summary>
        private string GetDetails()
        {
            if (_destinations.Count == 0)
                return "<no email address>";

            return Conversion.ListToString(_destinations, "\n");
        }
    }
    #endregion

    #region CutePdfPrinter

    internal partial class CutePdfPrinter
    {
        /// <summary>
        /// Reports the job outcome together with the PDF path actually used.
        /// </summary>
        public delegate void FinishedPrintingHandler(PrintResult printResult);
        public event FinishedPrintingHandler FinishedPrinting;

        /// <summary>
        /// Each instance owns exactly one worker, so it can run one job at a time.
        /// </summary>
        public CutePdfPrinter()
        {
            _printBackgroundWorker = new BackgroundWorker();
            _printBackgroundWorker.DoWork += _printBackgroundWorker_DoWork;
            _printBackgroundWorker.RunWorkerCompleted += _printBackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Returns false without queuing when this instance already has a job running. Otherwise it
        /// queues the job and returns true straight away; the real outcome arrives through
        /// FinishedPrinting. Double quotes in the source path are backslash-escaped inside the
        /// quoted path argument. For example, the arguments read: action=print "path=C:\f\a.gdf"
        /// "printer_name=GD PDF".
        /// </summary>
        public bool StartPrintingFormToPdf(string sourceFormPath, string targetPdfPath)
        {
            if (_printBackgroundWorker.IsBusy)
                return false;

            var printArgs = new PrintArguments()
            {
                EnsureUniquePath = true,
                TargetPdfPath = targetPdfPath,
                ProcessPath = Paths.GetFormViewerExePath(),
                ProcessArguments = string.Format(@"action=print ""path={0}"" ""printer_name={1}""",
                                    sourceFormPath.Replace("\"", "\\\""), CUTE_PDF_PRINTER_NAME)
            };

            _printBackgroundWorker.RunWorkerAsync(printArgs);
            return true;
        }

        /// <summary>
        /// Runs on a pool thread. Object initializers assign in order, so Print runs before
        /// TargetPdfPath is read, and the reported path includes any change Print made for
        /// uniqueness.
        /// </summary>
        private void _printBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var printArgs = e.Argument as PrintArguments;
            var result = new PrintResult() 
            { 
                Result = Print(printArgs),
                TargetPdfPath = printArgs.TargetPdfPath
            };
            e.Result = result;
        }

        /// <summary>
        /// An exception thrown in DoWork surfaces here as e.Error and becomes a failed result with
        /// no path. That way subscribers always receive a result, and Ebridge only reads the path
        /// when Result is true.
        /// </summary>
        private void _printBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = e.Error == null ? e.Result as PrintResult : new PrintResult { Result = false };
            if(FinishedPrinting != null)
                FinishedPrinting(result);
        }
    }

    internal partial class CutePdfPrinter
    {
        public class PrintResult
        {
            public bool Result { get; set; }
            public string TargetPdfPath { get; set; }
        }

        private class PrintArguments
        {
            public bool EnsureUniquePath { get; set; }
            public string TargetPdfPath { get; set; }
            public string ProcessPath { get; set; }
            public string ProcessArguments { get; set; }
        }

        /// <summary>
        /// The "GD PDF" output path is a single per-user registry value. A system-wide named mutex
        /// therefore serializes every job across processes that use the same name: claim the lock,
        /// pick the path, redirect the registry, print, then restore. It gives up after 60 seconds
        /// of waiting and returns false. The viewer is killed after 30 seconds.
        /// </summary>
        private bool Print(PrintArguments printArgs)
        {
            bool result = false;

            using (var mutex = new Mutex(false, GLOBAL_PRINTER_MUTEX))
            {
                bool ownsMutex = false;
                try
                {
                    try
                    {
                        if (!mutex.WaitOne(TimeSpan.FromSeconds(60), false))
                            return false;
                        ownsMutex = true;
                    }
                    catch (AbandonedMutexException) { ownsMutex = true; }

                    if (printArgs.EnsureUniquePath)
                        printArgs.TargetPdfPath = Paths.GetUniquePath(printArgs.TargetPdfPath);

                    // Saved before redirecting so the finally block can put back whatever output
                    // path was configured. If none was set, the saved value is "".
                    string originalPath = GetGdPdfPath();
                    // If the registry cannot be written, the viewer is never started and the
                    // result stays false.
                    if (SetGdPdfPath(printArgs.TargetPdfPath))
                    {
                        try
                        {
                            using (var process = new Process { StartInfo = { FileName = printArgs.ProcessPath, Arguments = printArgs.ProcessArguments } })
                            {
                                process.Start();

                                if (process.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds))
                                {
                                    // Success means the viewer exited with code 0 within the
                                    // timeout; the PDF file itself is not checked.
                                    result = process.ExitCode == 0;
                                }
                                else
                                {
                                    process.Kill();
                                    result = false;
                                }
                            }
                        }
                        finally
                        {
                            SetGdPdfPath(originalPath);
                        }
                    }
                }
                finally
                {
                    if (ownsMutex)
                        mutex.ReleaseMutex();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns "" when the key or value is missing, the value is not a string, or reading
        /// fails.
        /// </summary>
        private string GetGdPdfPath()
        {
            string filePath = "";
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GD_PDF_KEY_PATH))
                {
                    if (key != null)
                    {
                        filePath = key.GetValue(GD_PDF_OUTPUT_FILE_KEY) as string ?? "";
                        key.Close();
                    }
                }
            }
            catch (Exception) { }
            return filePath;
        }

        /// <summary>
        /// Opens the key for writing, creating it if it does not exist. Any exception is turned
        /// into false.
        /// </summary>
        private bool SetGdPdfPath(string newPath)
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(GD_PDF_KEY_PATH, true);
                if(key == null)
                    key = Registry.CurrentUser.CreateSubKey(GD_PDF_KEY_PATH);

                key.SetValue(GD_PDF_OUTPUT_FILE_KEY, newPath);
                key.Close();

                return true;
            }
            catch (Exception) { return false; }
        }
    }
    #endregion

    #region CutePdfPrinter
    partial class CutePdfPrinter
    {
        private const string CUTE_PDF_PRINTER_NAME = "GD PDF";
        private BackgroundWorker _printBackgroundWorker;
        private const string GLOBAL_PRINTER_MUTEX = "GlobalPrinterMutex";
        private const string GD_PDF_KEY_PATH = @"Software\\" + CUTE_PDF_PRINTER_NAME;
        private const string GD_PDF_OUTPUT_FILE_KEY = "OutputFile";
    }
    #endregion

    #region WindowsPrinter
    internal partial class WindowsPrinter : BasePrinter, IPrinter
    {
        /// <summary>
        /// Shows the full legacy name, including any server prefix that GetPrintServerName splits
        /// off.
        /// </summary>
        public string Details { get { return Name; } }

        private string _printerServer = "";
        private string _printerName = "";
    }

    partial class WindowsPrinter
    {
        public WindowsPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            GetPrintServerName(legacyPrinter.Name);
            _printBackgroundWorkers = new List<BackgroundWorker>();
        }

        public bool StartPrinting(string fileToPrint)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            FileType fileType = GetFileType(fileToPrint);
            if (fileType == FileType.Form)
                return StartPrintingFormToWindowsPrinter(fileToPrint);

            OnStatusChanged(this, PrinterStatus.PrintError);
            return false;
        }
    }
    #endregion

    #region WindowsPrinter
    partial class WindowsPrinter
    {
        /// <summary>
        /// Cap on concurrent print jobs per WindowsPrinter.
        /// </summary>
        private const int MAX_BACKGROUND_WORKERS = 5;
        private List<BackgroundWorker> _printBackgroundWorkers;

        private BackgroundWorker CreatePrintBackgroundWorker()
        {
            var printBackgroundWorker = new BackgroundWorker();
            printBackgroundWorker.DoWork += _printBackgroundWorker_DoWork;
            printBackgroundWorker.RunWorkerCompleted += _printBackgroundWorker_RunWorkerCompleted;

            return printBackgroundWorker;
        }

        /// <summary>
        /// Reuses the first idle worker, and creates a new one only while fewer than 5 exist. It
        /// returns null when all 5 are busy.
        /// </summary>
        private BackgroundWorker GetNextFreeBackgroundWorker()
        {
            BackgroundWorker nextFreeBackgroundWorker = null;
            foreach (var backgroundWorker in _printBackgroundWorkers)
            {
                if (!backgroundWorker.IsBusy)
                {
                    nextFreeBackgroundWorker = backgroundWorker;
                    break;
                }
            }

            if (nextFreeBackgroundWorker == null && _printBackgroundWorkers.Count < MAX_BACKGROUND_WORKERS)
            {
                var newBackgroundWorker = CreatePrintBackgroundWorker();
                _printBackgroundWorkers.Add(newBackgroundWorker);
                nextFreeBackgroundWorker = newBackgroundWorker;
            }

            return nextFreeBackgroundWorker;
        }

        /// <summary>
        /// When no worker is free, this returns false without queuing and without another status
        /// change. The status stays at the Printing value that StartPrinting just set.
        /// </summary>
        private bool StartPrintingFormToWindowsPrinter(string sourceFormPath)
        {
            var printBackgroundWorker = GetNextFreeBackgroundWorker();
            if (printBackgroundWorker == null)
                return false;

            var printArgs = new PrintArguments()
            {
                ProcessPath = Paths.GetFormViewerExePath(),
                ProcessArguments = string.Format(@"action=print ""path={0}"" ""printer_name={1}"" ""printer_server={2}""",
                                    sourceFormPath.Replace("\"", "\\\""), _printerName.Replace("\"", "\\\""), _printerServer.Replace("\"", "\\\""))
            };

            printBackgroundWorker.RunWorkerAsync(printArgs);
            return true;
        }

        private void _printBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var printArgs = e.Argument as PrintArguments;
            var result = new PrintResult { Printer = this, Result = Print(printArgs) };
            e.Result = result;
        }

        /// <summary>
        /// Each finished job calls OnStatusChanged on the one shared Status. With overlapping jobs,
        /// the last completion decides the final state, and repeated identical outcomes raise no
        /// extra event.
        /// </summary>
        private void _printBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = e.Error == null ? e.Result as PrintResult : new PrintResult { Printer = this, Result = false };
            OnStatusChanged(this, result.Result);
        }

        private class PrintArguments
        {
            public string ProcessPath { get; set; }
            public string ProcessArguments { get; set; }
        }

        /// <summary>
        /// Unlike CutePdfPrinter, this takes no mutex and changes no registry value. Jobs on
        /// different workers may therefore run the viewer at the same time.
        /// </summary>
        private bool Print(PrintArguments printArgs)
        {
            using (var process = new Process { StartInfo = { FileName = printArgs.ProcessPath, Arguments = printArgs.ProcessArguments } })
            {
                process.Start();
                if (!process.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds))
                {
                    process.Kill();
                    return false;
                }
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Splits at the last backslash. "\\srv\Laser" gives server "\\srv" and name "Laser".
        /// "Laser" has no backslash and keeps an empty server. A backslash at index 0 is not split.
        /// A trailing backslash, as in "\\srv\", sets the server but leaves the name as the full
        /// string.
        /// </summary>
        private void GetPrintServerName(string printerName)
        {
            _printerServer = "";
            _printerName = printerName;

            var slashIndex = printerName.LastIndexOf("\\");
            if (slashIndex > 0)
            {
                _printerServer = printerName.Substring(0, slashIndex);
                if (slashIndex + 1 < printerName.Length)
                {
                    _printerName = printerName.Substring(slashIndex + 1);
                }
            }
        }
    }
    #endregion
}
