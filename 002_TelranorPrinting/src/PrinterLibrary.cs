using System;
using System.Collections.Generic;
using System.Linq;

using Telranor.Printing.Logging;
using Telranor.Printing.Printers;

namespace Telranor.Printing
{
    /// <summary>
    /// Class that has a list of all defined printers.
    /// </summary>
    public class PrinterLibrary
    {
        #region Class members
        private static readonly ILog _logger = LogProvider.GetCurrentClassLogger();

        public List<IPrinter> Printers { get { return _printers; } }
        private List<IPrinter> _printers = new List<IPrinter>();
        private List<IPrinter> _printQue = new List<IPrinter>();
        private string _createdBy;

        public PrinterLibrary(string createdBy = null)
        {
            _createdBy = createdBy;
        }
        #endregion

        #region Printer setup
        /// <summary>
        /// Replaces the whole printer list on each call. A missing or unreadable file gives an
        /// empty list, because the repository ignores load errors.
        /// </summary>
        public void LoadPrinters(string cpConfigXmlPath = @"C:\CAREpoint\CPConfig.xml")
        {
            IPrinterRepository printerRepository = new XmlLegacyPrinterRepository(cpConfigXmlPath);

            // Empty existing list
            _printers.Clear();

            // Populate list with printer objects from xml file.
            _printers = printerRepository.GetPrinters();
        }
        #endregion Printer management

        #region Printing
        /// <summary>
        /// Works on a copy so that expanding groups and combining e-mail printers never changes the
        /// caller's list. Any exception is logged and not rethrown.
        /// </summary>
        public void StartPrinting(List<IPrinter> printers, string fileToPrint, string documentName = null)
        {
            _logger.Info($"Printing {fileToPrint} to {printers?.Count} printers");

            try
            {
                // Copy printers in a new list for printing, we do not want to modify the source list
                List<IPrinter> printQue = new List<IPrinter>(printers);

                // Expand groups with sub printers
                ExpandGroups(printQue);

                // Combine email and other printers, before starting to print
                CombineEmailPrinters(printQue);

                // The queue is reset before any printer starts. Otherwise status events from this
                // run would be judged against printers left over from an earlier run.
                _printQue.Clear();
                _printQueStatus = PrinterStatus.Idle;

                // First create print que 
                foreach (IPrinter printer in printQue)
                {
                    // Every printer is queued and set to Idle before the first one starts. The
                    // aggregate status then stays Printing until all printers have left Idle.
                    AddToPrintQue(printer);
                }

                // Then start printing
                foreach (IPrinter printer in printQue)
                {
                    printer.StartPrinting(fileToPrint, _createdBy, documentName);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException("Error starting printing!", e);
            }
        }

        /// <summary>
        /// The handler is removed before it is added, so a printer reused across runs is subscribed
        /// only once.
        /// </summary>
        private void AddToPrintQue(IPrinter printer)
        {
            printer.StatusChanged -= printer_StatusChanged;
            printer.StatusChanged += printer_StatusChanged;
            printer.Status = PrinterStatus.Idle;
            _printQue.Add(printer);
        }

        #region PrintQueStatus tracking
        private PrinterStatus _printQueStatus;

        public delegate void PrintQueStatusChangedHandler(PrinterStatus printQueStatus);

        public event PrintQueStatusChangedHandler PrintQueStatusChanged;

        public PrinterStatus PrintQueStatus
        {
            get
            {
                return _printQueStatus;
            }
            set
            {
                // The event fires only on an actual change, so repeated identical aggregates raise
                // nothing.
                if (_printQueStatus != value)
                {
                    _printQueStatus = value;
                    if (PrintQueStatusChanged != null)
                    {
                        PrintQueStatusChanged(_printQueStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the run status from all queued printers. Priority is Idle or Printing first,
        /// then PrintError, then PrintSuccess. For example, one success and one error give
        /// PrintError.
        /// </summary>
        private void printer_StatusChanged(IPrinter printer)
        {
            // Check if print que has an error registered
            bool printQueHasIdlePrinter = false;
            bool printQueHasPrintingPrinter = false;
            bool printQueHasPrintErrorPrinter = false;
            bool printQueHasPrintSuccessPrinter = false;

            foreach (IPrinter p in _printQue)
            {
                if (p.Status == PrinterStatus.Idle)
                {
                    printQueHasIdlePrinter = true;
                }

                if (p.Status == PrinterStatus.Printing)
                {
                    printQueHasPrintingPrinter = true;
                }

                if (p.Status == PrinterStatus.PrintError)
                {
                    printQueHasPrintErrorPrinter = true;
                }

                if (p.Status == PrinterStatus.PrintSuccess)
                {
                    printQueHasPrintSuccessPrinter = true;
                }
            }

            // An Idle printer counts as still pending, so the run never reports finished while any
            // printer has not reported.
            if (printQueHasPrintingPrinter || printQueHasIdlePrinter)
            {
                // One or more printer are printing, this takes presedence
                PrintQueStatus = PrinterStatus.Printing;
            }
            else if (printQueHasPrintErrorPrinter)
            {
                // No printers are printing and one or more printers have a print error
                PrintQueStatus = PrinterStatus.PrintError;
            }
            else if (printQueHasPrintSuccessPrinter)
            {
                // No printers are printing and no printers have an error,
                // but atleast one has printed  successfully
                PrintQueStatus = PrinterStatus.PrintSuccess;
            }
            else
            {
                PrintQueStatus = PrinterStatus.Idle;
            }
        }
        #endregion PrintQueStatus tracking
        #endregion Printing

        #region Helper methods

        #region Group methods
        /// <summary>
        /// Expands any group printer in the list of printers with their child printers. 
        /// The group printers are removed from the list and the child printers added to the list.
        /// </summary>
        /// <param name="printers"></param>
        private void ExpandGroups(List<IPrinter> printers)
        {
            // Group printers are collected first because the list cannot be changed while it is
            // being enumerated. Only one level is expanded; a child that is itself a group stays
            // in the list.
            List<IGroupPrinter> groupPrinters = new List<IGroupPrinter>();
            // Make a list of group printers
            foreach (IPrinter printer in printers)
            {
                if (printer is IGroupPrinter)
                {
                    groupPrinters.Add(printer as IGroupPrinter);
                }
            }

            foreach (IGroupPrinter groupPrinter in groupPrinters)
            {
                // Remove the group printer and add its childs
                printers.Remove(groupPrinter);

                foreach (IPrinter childPrinter in groupPrinter.ChildPrinters)
                {
                    printers.Add(childPrinter);
                }
            }
        }
        #endregion Group methods

        #region Combine printer methods
        /// <summary>
        /// Combines multiple email printers in the printer list into single email printers...
        /// </summary>
        /// <param name="printers"></param>
        private void CombineEmailPrinters(List<IPrinter> printers)
        {
            // Both kinds are combined in one pass. In practice the list holds only one kind,
            // because the repository creates one kind depending on whether the OP directory
            // exists.
            CombineGdEmailPrinters(printers);
            CombineOpEmailPrinters(printers);
        }

        private void CombineGdEmailPrinters(List<IPrinter> printers)
        {
            List<GdEmailPrinter> printersToCombine = new List<GdEmailPrinter>();

            // First make a list of the printers that should be combined
            foreach (IPrinter printer in printers)
            {
                if (printer is GdEmailPrinter)
                {
                    printersToCombine.Add(printer as GdEmailPrinter);
                }
            }

            // A single e-mail printer is left as it is. Only two or more are merged.
            if (printersToCombine.Count > 1)
            {
                // Then remove them from the printer list and create new combined printer
                foreach (GdEmailPrinter printer in printersToCombine)
                {
                    printers.Remove(printer);
                }

                GdEmailPrinter combiner = new GdEmailPrinter(printersToCombine);
                printers.Add(combiner);
            }
        }

        private void CombineOpEmailPrinters(List<IPrinter> printers)
        {
            List<OpEmailPrinter> printersToCombine = new List<OpEmailPrinter>();

            // First make a list of the printers that should be combined
            foreach (IPrinter printer in printers)
            {
                if (printer is OpEmailPrinter)
                {
                    printersToCombine.Add(printer as OpEmailPrinter);
                }
            }

            if (printersToCombine.Count > 1)
            {
                // Then remove them from the printer list and create new combined printer(s)
                foreach (OpEmailPrinter printer in printersToCombine)
                {
                    printers.Remove(printer);
                }

                // This can return up to two printers, split by AutoSend, so it is added as a
                // range.
                List<OpEmailPrinter> combinedPrinters = OpEmailPrinter.CombineEmailPrinters(printersToCombine);
                printers.AddRange(combinedPrinters);
            }
        }
        #endregion Combine printer methods

        #endregion Helper methods
    }
}
