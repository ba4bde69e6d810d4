using System;
using System.IO;

namespace Telranor.Printing.Printers
{
    class GdPdfPrinter : Misc.BasePrinter, IPrinter
    {
        #region Class members
        private string _targetPdfDirectory = "";
        private string _targetPdfFileName = "";

        #endregion Class members

        #region Constructor
        public GdPdfPrinter(LegacyPrinter legacyPrinter) : base(legacyPrinter)
        {
            // Path variables in the cp_config
            // <print_path></print_path>

            // See if there is a directory and/or filename defined in target
            string target = legacyPrinter.PrintPath;
            if (String.IsNullOrEmpty(target)) return;

            // A path with no extension is treated as a directory, so a trailing separator is
            // added. Then GetDirectoryName returns the whole path and the file name is empty.
            if (String.IsNullOrEmpty(Path.GetExtension(target)) && !target.EndsWith(@"\"))
            {
                target = target + @"\";
            }

            _targetPdfDirectory = Path.GetDirectoryName(target);
            // GetDirectoryName returns null for a root path, so the root itself is used.
            if (_targetPdfDirectory == null)
            {
                _targetPdfDirectory = Path.GetPathRoot(target);
            }

            _targetPdfFileName = Path.GetFileName(target);
        }
        #endregion Constructor

        #region Printing
        public bool StartPrinting(string fileToPrint, string createdBy, string documentName)
        {
            // Tell dudes that we are printing!!!
            OnStatusChanged(this, PrinterStatus.Printing);

            // Check supported file type
            Misc.FileType type = GetFileType(fileToPrint);
            switch (type)
            {
                case Misc.FileType.Form:
                    return StartPrintingForm(fileToPrint, _targetPdfDirectory, _targetPdfFileName);
            }

            // Couldnt print the file, cause it cannot be printed here!
            OnStatusChanged(this, PrinterStatus.PrintError);
            return false;
        }

        private bool StartPrintingForm(string sourceFormPath, string targetPdfDirectory, string targetPdfFileName)
        {
            // Determine output file name and path
            if (String.IsNullOrEmpty(targetPdfFileName))
            {
                // With no configured file name, the PDF takes the form's name. For example
                // "Report.gdf" becomes "Report.pdf".
                targetPdfFileName = Path.GetFileNameWithoutExtension(sourceFormPath) + ".pdf";
            }

            string targetPdfPath = Path.Combine(targetPdfDirectory, targetPdfFileName);

            Misc.CutePdfPrinter cutePdfPrinter = new Misc.CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, targetPdfPath);
        }

        private void cutePdfPrinter_FinishedPrinting(Misc.CutePdfPrinter.PrintResult printResult)
        {
            OnStatusChanged(this, printResult.Result);
        }
        #endregion Printing
        
        #region Details
        /// <summary>
        /// Returns the full path where pdf file is stored.
        /// </summary>
        public string Details { get { return GetDetails(); } }

        private string GetDetails()
        {
            // The fields start as "" and are never null, so this always combines them. With no
            // print path it returns "".
            if (_targetPdfDirectory != null && _targetPdfFileName != null)
            {
                return Path.Combine(_targetPdfDirectory, _targetPdfFileName);
            }
            return null;
        }
        #endregion Details
    }
}
