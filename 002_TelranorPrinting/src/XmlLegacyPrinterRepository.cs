/*
 * Reads printer definitions from a legacy XML config and turns them into IPrinter objects.
 * GetPrinters parses every printer and group element into a LegacyPrinter, ordered by menu
 * position, and maps each supported type to a printer class. It then wires group members into
 * their group printers, removes printers with no menu position from the top-level list, and drops
 * groups left with no members. The XML is loaded once in the constructor. A missing or malformed
 * file leaves an empty document, which yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Telranor.Printing.Logging;
using Telranor.Printing.Printers;
using Telranor.Printing.Printers.Misc;

namespace Telranor.Printing
{
    /// <summary>
    /// Class that loads printers from cp_config xml.
    /// </summary>
    class XmlLegacyPrinterRepository : IPrinterRepository
    {
        private XmlDocument _xmlDocument;

        public XmlLegacyPrinterRepository(string xmlPath)
        {
            _xmlDocument = new XmlDocument();
            // A null resolver keeps the loader from fetching external resources, such as DTDs,
            // that the file references.
            _xmlDocument.XmlResolver = null;
            try
            {
                // Any load failure is swallowed, which leaves an empty document, so GetPrinters
                // returns no printers instead of throwing.
                _xmlDocument.Load(xmlPath);
            }
            catch (Exception)
            {
                // ignored
            }
        }
        public List<IPrinter> GetPrinters()
        {
            List<IPrinter> printers = new List<IPrinter>();

            List<LegacyPrinter> legacyPrinters = GetLegacyPrinters();

            foreach (LegacyPrinter legacyPrinter in legacyPrinters)
            {
                IPrinter printer = LegacyPrinterToPrinter(legacyPrinter);
                // Types with no mapping (Unknown, Muse, GdXml, Tlm, StripChart) come back as null
                // and are skipped here.
                if (printer != null)
                {
                    printers.Add(printer);
                }
            }


            // The order matters. Groups look up their members in the root list, so they must
            // collect them before group-only printers are removed from it, and empty groups are
            // removed last, once membership is final.
            LegacyGroupsToGroups(legacyPrinters, printers);
            RemoveGroupOnlyPrintersFromRootList(legacyPrinters, printers);
            RemoveEmptyGroups(printers);

            return printers;
        }

        private void LegacyGroupsToGroups(List<LegacyPrinter> legacyPrinters, List<IPrinter> printers)
        {
            foreach (LegacyPrinter legacyPrinter in legacyPrinters)
            {
                // Everything but the group printer should already be added
                if (legacyPrinter.PrinterType == LegacyPrinter.Type.Group)
                {
                    IPrinter group = printers.FirstOrDefault(printer => printer.Id == legacyPrinter.Id);
                    if (group != null)
                    {
                        foreach (int printerId in legacyPrinter.PrinterIds)
                        {
                            // Member Ids with no matching printer, such as those of unsupported
                            // types, are skipped. A printer can belong to several groups and can
                            // also stay at the root.
                            IPrinter printerToBeAdded = printers.FirstOrDefault(printer => printer.Id == printerId);
                            if (printerToBeAdded != null)
                            {
                                (group as IGroupPrinter).ChildPrinters.Add(printerToBeAdded);
                            }
                        }
                    }
                }
            }
        }

        private void RemoveGroupOnlyPrintersFromRootList(List<LegacyPrinter> legacyPrinters, List<IPrinter> printers)
        {
            foreach (LegacyPrinter legacyPrinter in legacyPrinters)
            {
                // -1 is the LegacyPrinter default, so any entry without a pos element counts as
                // group-only.
                if (legacyPrinter.PositionInMenu == -1)
                {
                    // We need to remove this printer from the root printers list

                    IPrinter printerToBeRemoved = printers.FirstOrDefault(printer => printer.Id == legacyPrinter.Id);
                    // When no printer has that Id, FirstOrDefault gives null and Remove just
                    // returns false.
                    printers.Remove(printerToBeRemoved);
                }
            }
        }

        /// <summary>
        /// Empty groups must be removed, otherwise the UI will be corrupted.
        /// </summary>
        /// <param name="printers"></param>
        private void RemoveEmptyGroups(List<IPrinter> printers)
        {
            // Walks backwards so that removing an entry does not shift the entries not yet
            // visited.
            for (int i = printers.Count - 1; i >= 0; i--)
            {
                IPrinter printer = printers[i];
                // Only direct members are counted, so a group whose only members are empty groups
                // is kept.
                if ((printer is IGroupPrinter) && (printer as IGroupPrinter).ChildPrinters.Count == 0)
                {
                    printers.Remove(printer);
                }
            }
        }

        private IPrinter LegacyPrinterToPrinter(LegacyPrinter legacyPrinter)
        {
            IPrinter printer;
            switch (legacyPrinter.PrinterType)
            {
                case LegacyPrinter.Type.Enet:
                    printer = new EbridgePrinter(legacyPrinter);
                    return printer;
                case LegacyPrinter.Type.Windows:
                    printer = new WindowsPrinter(legacyPrinter);
                    return printer;

                case LegacyPrinter.Type.GdPdf:
                    printer = new GdPdfPrinter(legacyPrinter);
                    return printer;

                case LegacyPrinter.Type.GdEmail:
                    // The choice depends on the machine: if the task drop base directory exists,
                    // OpEmailPrinter is used, otherwise GdEmailPrinter.
                    if (TargetCp3Op())
                    {
                        printer = new OpEmailPrinter(legacyPrinter);
                    }
                    else
                    {
                        printer = new GdEmailPrinter(legacyPrinter);
                    }
                    return printer;

                case LegacyPrinter.Type.GdFax:
                    printer = new GdFaxPrinter(legacyPrinter);
                    return printer;

                case LegacyPrinter.Type.Group:
                    printer = new GroupPrinter(legacyPrinter);
                    return printer;

                case LegacyPrinter.Type.Unknown:
                case LegacyPrinter.Type.Muse:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Some printers should do special stuff if CP3.OP is installed...
        /// </summary>
        /// <returns></returns>
        private bool TargetCp3Op()
        {
            return Directory.Exists(Paths.GetOpDirectory());
        }

        /// <summary>
        /// Parses the cfg xml file into a list of printers.
        /// </summary>
        /// <returns></returns>
        private List<LegacyPrinter> GetLegacyPrinters()
        {
            List<LegacyPrinter> printerList = new List<LegacyPrinter>();

            // Selects both printer and group elements under cp_config/printer_cfg, and each
            // becomes one LegacyPrinter.
            foreach (XmlNode printerNode in _xmlDocument.SelectNodes(@"cp_config/printer_cfg/printer | cp_config/printer_cfg/group"))
            {
                LegacyPrinter targetPrinter = NodeToLegacyPrinter(printerNode);
                printerList.Add(targetPrinter);
            }

            // Sort printers by PositionInMenu
            printerList = printerList.OrderBy(printer => printer.PositionInMenu).ToList();

            // The list was sorted with OrderBy, which is stable, so entries with equal positions
            // keep document order, and entries with pos -1 come first.
            return printerList;
        }

        private LegacyPrinter NodeToLegacyPrinter(XmlNode node)
        {
            LegacyPrinter targetPrinter = new LegacyPrinter();

            // Each field passes its current value as the fallback, so a missing element keeps the
            // constructor default, such as Id -1 or AutoSend true.
            targetPrinter.Id = GetNodeValue("id", node, targetPrinter.Id);
            // A missing type element gives "", which TextToType maps to Unknown.
            targetPrinter.PrinterType = LegacyPrinter.TextToType(GetNodeValue("type", node, ""));
            targetPrinter.Label = GetNodeValue("label", node, targetPrinter.Label);
            targetPrinter.Name = GetNodeValue("name", node, targetPrinter.Name);
            targetPrinter.Port = GetNodeValue("port", node, targetPrinter.Port);
            targetPrinter.IconPath = GetNodeValue("icon", node, targetPrinter.IconPath);
            targetPrinter.PositionInMenu = GetNodeValue("pos", node, targetPrinter.PositionInMenu);

            targetPrinter.PrintPath = GetNodeValue("print_path", node, targetPrinter.PrintPath);
            targetPrinter.PrintSite = GetNodeValue("print_site", node, targetPrinter.PrintSite);
            targetPrinter.PrintLocation = GetNodeValue("print_location", node, targetPrinter.PrintLocation);
            // Boolean.TryParse accepts "true" or "false" in any case, with surrounding whitespace.
            // A value like "1" or "yes" falls back to true.
            targetPrinter.AutoSend = GetNodeValue("auto_send", node, targetPrinter.AutoSend);

            foreach (XmlNode idNode in node.SelectNodes("printer_id"))
            {
                // Get printer id inside group
                int printerId = TextToInt(idNode.InnerText);
                targetPrinter.PrinterIds.Add(printerId);
            }
            return targetPrinter;
        }

        private int TextToInt(string text, int defaultValue = 0)
        {
            int value;
            if (Int32.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }

        private bool TextToBool(string text, bool defaultValue = false)
        {
            bool value;
            if (Boolean.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }

        #region Xml helper methods

        /// <summary>
        /// The XPath is evaluated relative to parentNode when one is given, otherwise against the
        /// document. Only the first match is returned, or null if there is none.
        /// </summary>
        public XmlNode GetNode(string xPath, XmlNode parentNode = null)
        {
            // Select node
            XmlNode node;
            if (parentNode == null)
            {
                node = _xmlDocument.SelectSingleNode(xPath);
            }
            else
            {
                node = parentNode.SelectSingleNode(xPath);
            }
            return node;
        }

        /// <summary>
        /// The overload is chosen by the type of the default passed at the call site, so a string,
        /// int or bool default selects how the inner text is converted.
        /// </summary>
        public string GetNodeValue(string nodeName, XmlNode parentNode = null, string defaultValue = "")
        {
            XmlNode node = GetNode(nodeName, parentNode);
            if (node != null)
            {
                return node.InnerText;
            }

            return defaultValue;
        }

        /// <summary>
        /// An element that is present but not numeric yields the default, just like a missing one,
        /// so &lt;pos&gt;x&lt;/pos&gt; keeps -1.
        /// </summary>
        public int GetNodeValue(string nodeName, XmlNode parentNode = null, int defaultValue = 0)
        {
            XmlNode node = GetNode(nodeName, parentNode);
            if (node != null)
            {
                return TextToInt(node.InnerText, defaultValue);
            }

            return defaultValue;
        }

        public bool GetNodeValue(string nodeName, XmlNode parentNode = null, bool defaultValue = false)
        {
            XmlNode node = GetNode(nodeName, parentNode);
            if (node != null)
            {
                return TextToBool(node.InnerText, defaultValue);
            }

            return defaultValue;
        }

        #endregion Xml helper methods
    }
}
