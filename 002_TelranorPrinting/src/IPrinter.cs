/*
 * Defines the printer abstraction: identity and display data, a settable status announced through
 * StatusChanged, and StartPrinting. Group printers carry child printers, and an internal
 * repository lists printers.
 */
using System.Collections.Generic;

namespace Telranor.Printing
{
    public enum PrinterStatus
    {
        Idle,
        Printing,
        PrintError,
        PrintSuccess,
        /// <summary>
        /// The PrintQue names are aliases with the same values as Printing, PrintSuccess and
        /// PrintError, so each compares equal to its counterpart.
        /// </summary>
        PrintQueBusy = Printing,
        PrintQueDone = PrintSuccess,
        PrintQuePrintError = PrintError
    }

    public delegate void StatusChangedHandler(IPrinter printer);

    public interface IPrinter
    {
        int Id { get; }
        string Name { get; }
        string Label { get; }
        string ImagePath { get; }
        string Details { get; }
        PrinterStatus Status { get; set; }

        event StatusChangedHandler StatusChanged;

        bool StartPrinting(string fileToPrint, string createdBy, string documentName);
    }

    public interface IGroupPrinter : IPrinter
    {
        List<IPrinter> ChildPrinters { get; }
    }

    internal interface IPrinterRepository
    {
        List<IPrinter> GetPrinters();
    }
}
