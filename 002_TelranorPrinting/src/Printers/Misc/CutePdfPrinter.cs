/*
 * Prints a form to a chosen PDF path by running the form viewer against the virtual PDF printer,
 * whose output file is steered through a per-user registry value. Each instance owns one
 * BackgroundWorker and so handles one job at a time, which is why callers create one per form.
 * Because the registry value is shared, a named system mutex serializes the worker step across
 * instances and processes. Under the lock, the path is made unique, the old value is saved, the
 * new one is set, the viewer runs and the old value is put back. The outcome and final path reach
 * the caller through FinishedPrinting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace Telranor.Printing.Printers.Misc
{
    internal class CutePdfPrinter
    {
        /// <summary>
        /// TargetPdfPath holds the path after it was made unique, which may differ from the one
        /// requested.
        /// </summary>
        public class PrintResult
        {
            public bool Result { get; set; }
            public string TargetPdfPath { get; set; }
        }

        public delegate void FinishedPrintingHandler(PrintResult printResult);
        public event FinishedPrintingHandler FinishedPrinting;

        private class PrintArguments
        {
            public bool EnsureUniquePath { get; set; }
            public string TargetPdfPath { get; set; }

            public string ProcessPath { get; set; }
            public string ProcessArguments { get; set; }
        }

        private const string CUTE_PDF_PRINTER_NAME = "GD PDF";

        private BackgroundWorker _printBackgroundWorker;

        public CutePdfPrinter()
        {
            _printBackgroundWorker = new BackgroundWorker();
            _printBackgroundWorker.DoWork += _printBackgroundWorker_DoWork;
            _printBackgroundWorker.RunWorkerCompleted += _printBackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Returns false while this instance still has a job running, and true once the job is
        /// queued; the real outcome comes later through FinishedPrinting.
        /// </summary>
        public bool StartPrintingFormToPdf(string sourceFormPath, string targetPdfPath)
        {
            if (_printBackgroundWorker.IsBusy)
            {
                return false;
            }

            var printArgs = new PrintArguments
            {
                EnsureUniquePath = true,
                TargetPdfPath = targetPdfPath,
                ProcessPath = Paths.GetFormViewerExePath(),
                ProcessArguments = string.Format("action=print \"path={0}\" \"printer_name={1}\"", sourceFormPath, CUTE_PDF_PRINTER_NAME)
            };

            // printArgs goes to DoWork as e.Argument and is changed there, so the unique path
            // flows back into the result.
            _printBackgroundWorker.RunWorkerAsync(printArgs);

            return true;
        }

        private void _printBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var printArgs = e.Argument as PrintArguments;
            var result = Print(printArgs);

            var printResult = new PrintResult { Result = result, TargetPdfPath = printArgs.TargetPdfPath };
            e.Result = printResult;
        }

        private void _printBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker that threw gives no result: the job counts as failed.
            var printResult = e.Error == null ? e.Result as PrintResult : new PrintResult { Result = false };

            if (FinishedPrinting != null)
            {
                FinishedPrinting(printResult);
            }
        }

        private const string GLOBAL_PRINTER_MUTEX = "GlobalPrinterMutex";
        private bool Print(PrintArguments printArgs)
        {
            var result = false;

            // The named mutex is shared with other processes, so two jobs never swap the registry
            // output path under each other. A wait longer than 60 s returns false without running
            // the viewer.
            using(var printerMutex = new Mutex(false, GLOBAL_PRINTER_MUTEX))
            {
                var hasMutex = false;
                try
                {
                    try
                    {
                        if (!printerMutex.WaitOne(TimeSpan.FromSeconds(60), false))
                        {
                            return false;
                        }
                        hasMutex = true;
                    }
                    catch (AbandonedMutexException)
                    {
                        hasMutex = true;
                    }

                    // Made unique while holding the lock, so another job cannot choose the same
                    // path between this check and the print.
                    if (printArgs.EnsureUniquePath)
                    {
                        printArgs.TargetPdfPath = Paths.GetUniquePath(printArgs.TargetPdfPath);
                    }

                    // Saved so it can be restored after the job; a missing key gives an empty
                    // string.
                    var oldGdPdfPath = GetGdPdfPath();
                    // If the new path cannot be written, the viewer is never started and the
                    // result stays false.
                    if (SetGdPdfPath(printArgs.TargetPdfPath))
                    {
                        try
                        {
                            using (var process = new Process())
                            {
                                process.StartInfo.FileName = printArgs.ProcessPath;
                                process.StartInfo.Arguments = printArgs.ProcessArguments;
                                process.Start();

                                if (process.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds))
                                {
                                    result = (process.ExitCode == 0);
                                }
                                else
                                {
                                    // Stopped before the path is restored, so it cannot print
                                    // to another job's path.
                                    process.Kill();
                                    result = false;
                                }
                            }
                        }
                        finally
                        {
                            // Runs only when the new path was set, and still under the lock, so no
                            // other job's value is overwritten.
                            SetGdPdfPath(oldGdPdfPath);
                        }
                    }
                }
                finally
                {
                    if (hasMutex)
                    {
                        printerMutex.ReleaseMutex();
                    }
                }
            }            

            return result;
        }

        private const string GD_PDF_KEY_PATH = "Software\\\\GD PDF";
        private const string GD_PDF_OUTPUT_FILE_KEY = "OutputFile";
        /// <summary>
        /// Any registry error, or a missing value, is swallowed and yields an empty string.
        /// </summary>
        private string GetGdPdfPath()
        {
            string result = "";
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(GD_PDF_KEY_PATH);
                if (key != null)
                {
                    result = key.GetValue(GD_PDF_OUTPUT_FILE_KEY) as string ?? "";
                    key.Close();
                }
            }
            catch (Exception)
            { }

            return result;
        }

        /// <summary>
        /// Opens the key for writing and creates it when it is missing; any failure returns false.
        /// </summary>
        private bool SetGdPdfPath(string newPath)
        {
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(GD_PDF_KEY_PATH, true);
                if (key == null)
                {
                    key = Registry.CurrentUser.CreateSubKey(GD_PDF_KEY_PATH);
                }

                key.SetValue(GD_PDF_OUTPUT_FILE_KEY, newPath);
                key.Close();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
