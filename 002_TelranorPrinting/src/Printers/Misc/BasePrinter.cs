/*
 * Supplies what every printer shares. Identity fields are copied from the legacy printer record.
 * The status raises StatusChanged only on a real change. Form files are detected by extension, and
 * legacy icon file names are mapped to new image paths. PrintResult pairs a printer with the
 * boolean outcome of one job.
 */
using System.IO;

namespace Telranor.Printing.Printers.Misc
{
    internal enum FileType { Unknown, Form };

    public class PrintResult
    {
        public IPrinter Printer { get; set; }
        public bool Result { get; set; }
    }

    internal class BasePrinter
    {
        public event StatusChangedHandler StatusChanged;

        public PrinterStatus Status { get; set; }
        /// <summary>
        /// Setting the same status twice fires the event once, so a repeated Printing is silent;
        /// listeners receive the IPrinter passed in, which lets derived classes pass themselves.
        /// </summary>
        protected void OnStatusChanged(IPrinter printer, PrinterStatus newStatus)
        {
            if(Status != newStatus)
            {
                Status = newStatus;
                if(StatusChanged != null) StatusChanged(printer);
            }
        }
        /// <summary>
        /// True becomes PrintSuccess and false becomes PrintError.
        /// </summary>
        protected void OnStatusChanged(IPrinter printer, bool success)
        {
            OnStatusChanged(printer, success ? PrinterStatus.PrintSuccess : PrinterStatus.PrintError);
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string ImagePath { get; set; }

        /// <summary>
        /// Every printer starts Idle; the list-based email constructor relies on this overload
        /// alone.
        /// </summary>
        protected BasePrinter()
        {
            Status = PrinterStatus.Idle;
        }
        protected BasePrinter(LegacyPrinter legacyPrinter) : this()
        {
            Id = legacyPrinter.Id;
            Name = legacyPrinter.Name;
            Label = legacyPrinter.Label;
            ImagePath = GetNewIcon(legacyPrinter.IconPath);
        }

        /// <summary>
        /// Only .gdf and .gdt, in any letter case, count as forms: ORDER.GDT is a form, while
        /// order.pdf or a name without an extension is Unknown.
        /// </summary>
        protected FileType GetFileType(string filePath)
        {
            var fileExt = Path.GetExtension(filePath);
            if(fileExt != null) fileExt = fileExt.ToLower();

            if (fileExt == ".gdf" || fileExt == ".gdt")
            {
                return FileType.Form;
            }
            
            return FileType.Unknown;
        }

        /// <summary>
        /// Suffixes are tested in order and the first match wins; matching is case-sensitive, and
        /// an unmatched name is returned unchanged.
        /// </summary>
        private string GetNewIcon(string legacyIcon)
        {
            var iconName = legacyIcon;
            if(legacyIcon.EndsWith("Adobe.ico"))
            {
                iconName = "Resources/Images/adobe_pdf_128x128.png";
            }
            else if(legacyIcon.EndsWith("Email.ico"))
            {
                iconName = "Resources/Images/email_128x128.png";
            }
            else if(legacyIcon.EndsWith("e-net_messenger_printer.ico") || legacyIcon.EndsWith("e-net_white.ico") || legacyIcon.EndsWith("e-NetMessenger.ico"))
            {
                iconName = "Resources/Images/e_bridge_128x128.png";
            }
            else if(legacyIcon.EndsWith("Fax.ico"))
            {
                iconName = "Resources/Images/fax_128x128.png";
            }
            else if(legacyIcon.EndsWith("printer.ico"))
            {
                iconName = "Resources/Images/printer_128x128.png";
            }
            else if(legacyIcon.EndsWith("printer_group.ico"))
            {
                iconName = "Resources/Images/group_128x128.png";
            }
            else if(legacyIcon.EndsWith("muse.ico"))
            {
                iconName = "Resources/Images/muse_128x128.png";
            }
            return iconName;
        }
    }
}
