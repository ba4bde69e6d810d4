/*
 * Forwards a form to the messenger forwarding folder in two stages. First the form viewer prints
 * the form to a PDF in that folder through the virtual PDF printer. Once that job reports success,
 * a timestamped XML info file is written beside it naming the destinations, the PDF path and the
 * auto-send flag. StartPrinting only launches the first stage and returns at once, and the final
 * PrintSuccess or PrintError status arrives later from the finish callback.
 */
using System.IO;
using System.Xml;
using Telranor.Printing.Printers.Misc;

namespace Telranor.Printing.Printers
{
    internal class EbridgePrinter : BasePrinter, IPrinter
    {
        private const int CURRENT_FORWARDING_INFO_VERSION = 4;        

        private string _destinations { get; set; }
        private bool _autoSend { get; set; }

        /// <summary>
        /// Rebuilt for each info file by CreateForwardingInfoFile; AddChildNode appends to it, so
        /// it must be assigned before any node is added.
        /// </summary>
        private XmlDocument _xmlDocument;

        public string Details
        {
            get
            {
                if (!string.IsNullOrEmpty(_destinations)) 
				{
					return _destinations;
				}
                else
				{
					return "<no destinations>";
				}
            }
        }

        public EbridgePrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            _destinations = legacyPrinter.PrintPath;
            _autoSend = legacyPrinter.AutoSend;
        }

        public bool StartPrinting(string fileToPrint, string createdBy, string documentName)
        {
            OnStatusChanged(this, PrinterStatus.Printing);

            if (GetFileType(fileToPrint) == FileType.Form)
            {
                // True only means the PDF job was queued; the real outcome is reported later
                // through cutePdfPrinter_FinishedPrinting.
                return StartPrintingForm(fileToPrint);
            }
            else
            {
                OnStatusChanged(this, PrinterStatus.PrintError);
                return false;
            }
        }

        private bool StartPrintingForm(string sourceFormPath)
        {
            // E.g. a source named order.gdf gives order.pdf in the forwarding folder, though the
            // PDF stage may still change the path to keep it unique.
            var targetPdfFileName = Path.GetFileNameWithoutExtension(sourceFormPath) + ".pdf";
            var targetPdfPath = Path.Combine(GetEnetForwardingDirectory(), targetPdfFileName);

            // A fresh instance per form gives each job its own background worker, so a second form
            // is not refused while the first is still printing.
            var cutePdfPrinter = new CutePdfPrinter();
            cutePdfPrinter.FinishedPrinting += cutePdfPrinter_FinishedPrinting;
            return cutePdfPrinter.StartPrintingFormToPdf(sourceFormPath, targetPdfPath);
        }

        private void cutePdfPrinter_FinishedPrinting(CutePdfPrinter.PrintResult printResult)
        {
            var success = false;

            if (printResult.Result)
            {
                // Runs only after a successful PDF, and uses the path from the result, which is
                // the one actually printed to rather than the one requested.
                success = CreateForwardingInfoFile(printResult.TargetPdfPath);
            }

            OnStatusChanged(this, success);
        }

        private string GetEnetForwardingDirectory()
        {
            return Path.Combine(Paths.GetGdProgramDataDirectory(), @"e-Net\Messenger\Forwarding");
        }

        private bool CreateForwardingInfoFile(string fileToForward)
        {            
            _xmlDocument = CreateXmlDocument();

            var forwardingInfo = AddChildNode("forwarding_info");
            AddChildNode("version", forwardingInfo, CURRENT_FORWARDING_INFO_VERSION.ToString());
            AddChildNode("destinations", forwardingInfo, _destinations);
            AddChildNode("file_to_forward", forwardingInfo, fileToForward);
            AddChildNode("delete_when_done", forwardingInfo, "YES");
            AddChildNode("document_type", forwardingInfo, "FORM");
            AddChildNode("auto_send", forwardingInfo, _autoSend ? "YES" : "NO");

            // A failed save becomes a false result and so a PrintError status, while the PDF
            // already created stays in the folder.
            try
            {
                _xmlDocument.Save(GetForwardingInfoPath());
            }
            catch
            {
                return false;
            }

            return true;
        }

        private string GetForwardingInfoPath()
        {
            var filename = string.Format("forwarding_info__{0}.xml", Paths.GetTimeStamp()); 

            return Paths.GetUniquePath(Path.Combine(GetEnetForwardingDirectory(), filename));
        }

        private XmlDocument CreateXmlDocument()
        {
            var xmlDoc = new XmlDocument();
            var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDeclaration);

            return xmlDoc;
        }

        /// <summary>
        /// Without a parent the element is appended to the document itself, which is how the root
        /// element gets added; a null value, such as a null _destinations, leaves the element empty
        /// instead of failing.
        /// </summary>
        private XmlNode AddChildNode(string nodeName, XmlNode parentNode = null, string value = null)
        {
            var createdNode = _xmlDocument.CreateElement(nodeName);
            
            if (parentNode == null)
            {
                _xmlDocument.AppendChild(createdNode);
            }
            else
            {
                parentNode.AppendChild(createdNode);
            }

            if (value != null)
            {
                createdNode.InnerText = value;
            }

            return createdNode;
        }
    }
}
