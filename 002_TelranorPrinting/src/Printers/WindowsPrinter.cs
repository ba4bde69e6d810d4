/*
 * Prints a form to a local or network Windows printer by running the form viewer as a separate
 * process, with the printer name and server passed as arguments. The configured name is split
 * once, at construction, into a server part and a share part. Each job runs on a BackgroundWorker
 * from a small pool owned by the instance. A free worker is reused, a new one is created while
 * under the limit, and a job is refused when all are busy. The worker waits for the viewer to exit
 * and reports PrintSuccess or PrintError when it completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Telranor.Printing.Printers.Misc;

namespace Telranor.Printing.Printers
{
    internal class WindowsPrinter : BasePrinter, IPrinter
    {
        private class PrintArguments
        {
            public string ProcessPath { get; set; }
            public string ProcessArguments { get; set; }
        }

        /// <summary>
        /// Cap on simultaneous jobs per printer instance; a sixth job while five are still running
        /// is refused.
        /// </summary>
        private const int MAX_BACKGROUND_WORKERS = 5;

        private string _printerServer = "";
        private string _printerName = "";

        /// <summary>
        /// Grows on demand and only ever gains workers, which are kept for reuse after they finish.
        /// </summary>
        private List<BackgroundWorker> _printBackgroundWorkers;

        public string Details
        {
            get
            {
                return Name;
            }
        }

        public WindowsPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            // Split the printer name into server and share name
            GetPrintServerName(legacyPrinter.Name);

            _printBackgroundWorkers = new List<BackgroundWorker>();
        }

        public bool StartPrinting(string fileToPrint, string createdBy, string documentName)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            if (GetFileType(fileToPrint) == FileType.Form)
            {
                return StartPrintingFormToWindowsPrinter(fileToPrint);
            }
            else
            {
                OnStatusChanged(this, PrinterStatus.PrintError);
                return false;
            }
        }

        private BackgroundWorker CreatePrintBackgroundWorker()
        {
            var printBackgroundWorker = new BackgroundWorker();
            printBackgroundWorker.DoWork += _printBackgroundWorker_DoWork;
            printBackgroundWorker.RunWorkerCompleted += _printBackgroundWorker_RunWorkerCompleted;

            return printBackgroundWorker;
        }

        /// <summary>
        /// Returns the first idle worker, else a new one if the pool is under the cap, else null.
        /// </summary>
        private BackgroundWorker GetNextFreeBackgroundWorker()
        {
            BackgroundWorker foundWorker = null;

            foreach (var worker in _printBackgroundWorkers)
            {
                if (!worker.IsBusy)
                {
                    foundWorker = worker;
                    break;
                }
            }

            if (foundWorker == null && _printBackgroundWorkers.Count < MAX_BACKGROUND_WORKERS)
            {
                var newWorker = CreatePrintBackgroundWorker();
                _printBackgroundWorkers.Add(newWorker);

                foundWorker = newWorker;
            }

            return foundWorker;
        }

        private bool StartPrintingFormToWindowsPrinter(string sourceFormPath)
        {
            var targetWorker = GetNextFreeBackgroundWorker();

            if (targetWorker == null)
            {
                return false;
            }

            var printArguments = new PrintArguments();
            printArguments.ProcessPath = Paths.GetFormViewerExePath();
            // Each value is quoted so a path or printer name with spaces stays one argument; a
            // local printer gets an empty printer_server.
            printArguments.ProcessArguments = string.Format("action=print \"path={0}\" \"printer_name={1}\" \"printer_server={2}\"", sourceFormPath, _printerName, _printerServer);

            targetWorker.RunWorkerAsync(printArguments);
            return true;
        }

        private void _printBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread, and the PrintResult placed in e.Result carries the
            // outcome to RunWorkerCompleted.
            var printArgs = e.Argument as PrintArguments;
            var result = Print(printArgs);

            var printResult = new PrintResult { Printer = this, Result = result };
            e.Result = printResult;
        }

        private void _printBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The status is set in the completed handler, so listeners hear about it only after
            // the viewer process has ended or timed out. A worker that threw counts as failed.
            PrintResult printResult = e.Error == null ? e.Result as PrintResult : new PrintResult { Printer = this, Result = false };
            OnStatusChanged(this, printResult.Result);
        }

        private bool Print(PrintArguments printArgs)
        {
            bool result = false;
            using (Process process = new Process())
            {
                process.StartInfo.FileName = printArgs.ProcessPath;
                process.StartInfo.Arguments = printArgs.ProcessArguments;
                process.Start();

                // Waits up to 30 s; a viewer still running after that is stopped and counts as
                // failure, and only exit code 0 counts as success.
                if (process.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds))
                {
                    result = (process.ExitCode == 0);
                }
                else
                {
                    process.Kill();
                }
            }

            return result;
        }

        /// <summary>
        /// Splits at the last backslash. E.g. \\srv01\Laser has splitPos 7, giving server \\srv01
        /// and name Laser, while a plain Laser leaves the server empty. A name ending in a
        /// backslash keeps the full string as the name.
        /// </summary>
        private void GetPrintServerName(string printerName)
        {
            _printerServer = "";
            _printerName = printerName;

            var splitPos = printerName.LastIndexOf("\\");
            // splitPos > 0 means a single leading backslash at index 0 is not treated as a server
            // separator.
            if (splitPos > 0)
            {
                _printerServer = printerName.Substring(0, splitPos);

                if (splitPos + 1 < printerName.Length)
                {
                    _printerName = printerName.Substring(splitPos + 1);
                }
            }
        }
    }
}
