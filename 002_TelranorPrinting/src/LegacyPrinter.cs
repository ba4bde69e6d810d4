using System.Collections.Generic;

namespace Telranor.Printing
{
    /// <summary>
    /// A class to hold the printer data from "old" legacy cp_config files...
    /// </summary>
    public class LegacyPrinter
    {
        /// <summary>
        /// These members mirror the type strings of the config file. Any text that doesn't match
        /// maps to Unknown.
        /// </summary>
        public enum Type
        {
            Unknown = 0,
            Windows,
            GdPdf,
            GdEmail,
            GdFax,
            GdXml,
            Tlm,
            StripChart,
            Group,
            Enet,
            Muse
        };

        /// <summary>
        /// Matching is exact and case-sensitive. Unmatched or empty text falls through to Unknown.
        /// </summary>
        public static LegacyPrinter.Type TextToType(string text)
        {
            //<printer_cfg.printer.type value="GD_PDF_PRINTER|GD_EMAIL_PRINTER|GD_FAX_PRINTER|GD_XML_PRINTER|GD_TLM_PRINTER|GD_STRIP_CHART_PRINTER|GROUP_PRINTER|ENET_PRINTER|MUSE_PRINTER">
            switch (text)
            {
                case "UNKNOWN_PRINTER": return Type.Unknown;
                case "WINDOWS_PRINTER": return Type.Windows;
                case "GD_PDF_PRINTER": return Type.GdPdf;
                case "GD_EMAIL_PRINTER": return Type.GdEmail;
                case "GD_FAX_PRINTER": return Type.GdFax;
                case "GD_XML_PRINTER": return Type.GdXml;
                case "GD_TLM_PRINTER": return Type.Tlm;
                case "GD_STRIP_CHART_PRINTER": return Type.StripChart;
                case "GROUP_PRINTER": return Type.Group;
                case "ENET_PRINTER":
                    return Type.Enet;
                case "MUSE_PRINTER": return Type.Muse;
            }
            return LegacyPrinter.Type.Unknown;
        }

        public int Id { get; set; }
        public Type PrinterType { get; set; }
        public string Label { get; set; }
        public string Name { get; set; }
        public string Port { get; set; }
        public string IconPath { get; set; }
        public int PositionInMenu { get; set; }

        /// <summary>
        /// Not sure why these are setup as specific printers? Why not a setting that can be used for all 12Lead printers etc..
        /// </summary>
        public bool IsDefault12LeadPrinter { get; set; }

        public bool IsDefault1LeadPrinter { get; set; }
        public bool IsDefaultEmailPrinter { get; set; }
        public bool IsDefaultFaxPrinter { get; set; }
        public string PrintPath { get; set; }
        public string PrintSite { get; set; }
        public string PrintLocation { get; set; }
        public bool AutoSend { get; set; }

        /// <summary>
        /// For Group printers this is a list of the printers the group contains.
        /// </summary>
        public List<int> PrinterIds { get; private set; }

        /// <summary>
        /// Id and PositionInMenu start at -1 for the case where the node has no id or pos. A pos of
        /// -1 later drops the printer from the root list.
        /// </summary>
        public LegacyPrinter()
        {
            Id = -1;
            PrinterType = Type.Unknown;
            PositionInMenu = -1;
            // AutoSend stays true unless the config supplies a value that parses as a boolean.
            AutoSend = true;
            PrinterIds = new List<int>();
        }
    }
}
