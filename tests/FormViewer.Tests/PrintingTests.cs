/*
 * End-to-end tests of PrinterLibrary and its printers. Each test writes a CPConfig.xml, loads it,
 * starts a print job and then checks the files the printers leave behind. The constructor moves
 * the process's current directory into a fresh temp folder and copies the FormViewerPrintStub
 * program to the viewer path, and Dispose restores the directory and removes what was created.
 * Print subscribes to PrintQueStatusChanged and returns the first status other than Printing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Telranor.Printing;
using Telranor.Printing.Printers;
using Xunit;

namespace Telranor.Tests
{
    public class PrintingTests : IDisposable
    {
        /// <summary>
        /// Captured when the instance is built, so Dispose can switch the process back to it.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _tempDirectory = Path.Combine(Path.GetTempPath(), "printing-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Recorded before any test runs, so Dispose deletes the GD program data folder only when a
        /// test created it.
        /// </summary>
        private readonly bool _gdProgramDataExisted = Directory.Exists(Paths.GetGdProgramDataDirectory());
        private readonly string _formPath;

        public PrintingTests()
        {
            // Under Mono the library's C:\... folders and the viewer path are relative names, so the tests run in a
            // temp folder. The viewer is the stand-in from stubs/; Mono looks the program up with '/' for '\'.
            Directory.CreateDirectory(_tempDirectory);
            Environment.CurrentDirectory = _tempDirectory;
            string viewerPath = Paths.GetFormViewerExePath().Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(viewerPath));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FormViewerPrintStub.exe"), viewerPath);
            _formPath = Path.Combine(_tempDirectory, "Report.gdf");
            File.WriteAllText(_formPath, "form");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_tempDirectory, true);
            // The e-Net folder lies under CommonApplicationData (/usr/share on Mono), outside the temp folder.
            if (!_gdProgramDataExisted && Directory.Exists(Paths.GetGdProgramDataDirectory()))
            {
                Directory.Delete(Paths.GetGdProgramDataDirectory(), true);
            }
        }

        [Fact]
        public void LoadPrintersListsMenuPrintersAndGroupsWithTheirMembers()
        {
            PrinterLibrary library = LoadLibrary(Printer(1, "WINDOWS_PRINTER", 0, ""), Printer(2, "GD_PDF_PRINTER", 1, "x.pdf"),
                Printer(3, "GD_EMAIL_PRINTER", -1, "a@x.org"), Printer(4, "GD_XML_PRINTER", 2, ""), Group(6, 3, 3), Group(7, 4));

            Assert.Equal(new[] { 1, 2, 6 }, library.Printers.Select(printer => printer.Id));
            var group = Assert.IsAssignableFrom<IGroupPrinter>(library.Printers[2]);
            Assert.IsType<GdEmailPrinter>(Assert.Single(group.ChildPrinters));
        }

        [Fact]
        public void StartPrintingLeavesEachPrintersOutputAndEndsInPrintSuccess()
        {
            string pdfPath = Path.Combine(_tempDirectory, "printed.pdf");
            string enetDirectory = Path.Combine(Paths.GetGdProgramDataDirectory(), @"e-Net\Messenger\Forwarding");
            Directory.CreateDirectory(Paths.GetEmailFaxForwardingDirectory());
            if (Directory.Exists(enetDirectory))
            {
                Directory.Delete(enetDirectory, true);
            }
            Directory.CreateDirectory(enetDirectory);
            // Forwarding infos of earlier jobs, one for each second this test may take, still wait to be sent.
            for (int second = 0; second < 30; second++)
            {
                string timeStamp = DateTime.Now.AddSeconds(second).ToString("yyyy_MM_dd__HH_mm_ss");
                File.WriteAllText(Path.Combine(enetDirectory, $"forwarding_info__{timeStamp}.xml"), "<waiting/>");
            }
            // Group 6 holds both email printers and the fax printer. Group 9 holds the two e-Net
            // printers. The PDF printer and the Windows printer sit on the menu themselves.
            PrinterLibrary library = LoadLibrary(Printer(1, "WINDOWS_PRINTER", 0, ""), Printer(2, "GD_PDF_PRINTER", 1, pdfPath),
                Printer(3, "GD_EMAIL_PRINTER", -1, "a@x.org"), Printer(4, "GD_FAX_PRINTER", 2, "555-1234"),
                Printer(5, "ENET_PRINTER", -1, "clinic"), Printer(8, "ENET_PRINTER", -1, "ward"), Group(9, 3, 5, 8),
                Printer(7, "GD_EMAIL_PRINTER", -1, "b@x.org;a@x.org"), Group(6, 4, 3, 7));

            Assert.Equal(PrinterStatus.PrintSuccess, Print(library, _formPath));

            Assert.StartsWith("%PDF-", File.ReadAllText(pdfPath));
            string[] forwarded = Directory.GetFiles(Paths.GetEmailFaxForwardingDirectory()).Select(Path.GetFileName).ToArray();
            // Printers 3 and 7 share one address. They must produce a single e-mail forwarding
            // file that lists that address once, next to the other.
            Assert.Single(forwarded, name => name.StartsWith("Form-[Email-AutoSend,a@x.org;b@x.org,") && name.EndsWith(",Report.pdf"));
            Assert.Single(forwarded, name => name.StartsWith("Form-[Fax-AutoSend,555-1234,") && name.EndsWith(",Report.pdf"));
            // Each e-Net destination gets a forwarding info of its own, naming its own PDF, and the waiting ones stay.
            XDocument[] infos = Directory.GetFiles(enetDirectory, "forwarding_info__*.xml")
                .Select(path => XDocument.Parse(File.ReadAllText(path))).ToArray();
            Assert.Equal(30, infos.Count(info => info.Root.Name == "waiting"));
            var enetJobs = infos.Where(info => info.Root.Name == "forwarding_info")
                .ToDictionary(info => info.Root.Element("destinations").Value, info => info.Root.Element("file_to_forward").Value);
            Assert.Equal(new[] { "clinic", "ward" }, enetJobs.Keys.OrderBy(destination => destination));
            // Both e-Net printers print the same form, so the PDFs get distinct names
            // ("Report.pdf" and "Report (1).pdf") and neither overwrites the other.
            Assert.Equal(new[] { "Report (1).pdf", "Report.pdf" }, enetJobs.Values.Select(Path.GetFileName).OrderBy(name => name));
            Assert.All(enetJobs.Values, pdf => Assert.True(File.Exists(pdf)));
        }

        [Fact]
        public void OpEmailPrinterLeavesPdfAndTaskFileForEachFormWhenOpIsInstalled()
        {
            // This folder's existence switches the e-mail printer to leaving a PDF and a JSON task
            // file in the task drop folder.
            Directory.CreateDirectory(Paths.GetOpDirectory());
            string otherFormPath = Path.Combine(_tempDirectory, "Other.gdf");
            File.WriteAllText(otherFormPath, "form");
            IPrinter printer = LoadLibrary(Printer(3, "GD_EMAIL_PRINTER", 0, "a@x.org")).Printers[0];

            // The second form is sent while the first is still printing.
            Assert.True(printer.StartPrinting(_formPath, "tester", "Report"));
            // StartPrinting returns true as soon as the job starts. The loop below then polls for
            // up to 600 × 100 ms, about 60 seconds, until both task files exist.
            Assert.True(printer.StartPrinting(otherFormPath, "tester", "Other"));

            string[] taskPaths = new string[0];
            for (int wait = 0; wait < 600 && taskPaths.Length < 2; wait++)
            {
                Thread.Sleep(100);
                taskPaths = Directory.GetFiles(Paths.GetOpTaskDropDirectory(), "task_*.json");
            }
            // Each task names its own form's PDF.
            var emails = taskPaths
                .Select(path => JObject.Parse(File.ReadAllText(path))["createEmail"]).ToDictionary(email => (string)email["subject"]);
            Assert.Equal(new[] { "Other", "Report" }, emails.Keys.OrderBy(subject => subject));
            Assert.All(emails, email => Assert.Equal(email.Key + ".pdf", (string)email.Value["attachments"][0]["originalFileName"]));
            // Both attachment paths must exist and differ, so the second form's PDF cannot have
            // replaced the first.
            Assert.Equal(2, emails.Values.Select(email => (string)email["attachments"][0]["path"]).Where(File.Exists).Distinct().Count());
            Assert.All(emails.Values, email => Assert.Equal("a@x.org", (string)Assert.Single(email["to"])));
        }

        [Fact]
        public void StartPrintingEndsInPrintErrorWhenTheViewerFails()
        {
            string pdfPath = Path.Combine(_tempDirectory, "printed.pdf");
            PrinterLibrary library = LoadLibrary(Printer(2, "GD_PDF_PRINTER", 0, pdfPath));

            // The viewer cannot open a form that does not exist and exits 1.
            Assert.Equal(PrinterStatus.PrintError, Print(library, Path.Combine(_tempDirectory, "Missing.gdf")));
            Assert.False(File.Exists(pdfPath));

            // Without the viewer no job can start.
            File.Delete(Paths.GetFormViewerExePath().Replace('\\', '/'));
            Assert.Equal(PrinterStatus.PrintError, Print(LoadLibrary(Printer(1, "WINDOWS_PRINTER", 0, ""), Printer(2, "GD_PDF_PRINTER", 1, pdfPath)), _formPath));
        }

        /// <summary>
        /// The handler is attached before StartPrinting so an early final status is not missed.
        /// TryTake waits up to 60 seconds, and the assertion fails if no status other than Printing
        /// arrives.
        /// </summary>
        private static PrinterStatus Print(PrinterLibrary library, string formPath)
        {
            var finished = new BlockingCollection<PrinterStatus>();
            library.PrintQueStatusChanged += status =>
            {
                if (status != PrinterStatus.Printing)
                {
                    finished.Add(status);
                }
            };
            library.StartPrinting(library.Printers, formPath);
            Assert.True(finished.TryTake(out PrinterStatus result, TimeSpan.FromSeconds(60)));
            return result;
        }

        /// <summary>
        /// Each call overwrites the same CPConfig.xml in the temp folder and returns a new library
        /// loaded from it.
        /// </summary>
        private PrinterLibrary LoadLibrary(params string[] printers)
        {
            string configPath = Path.Combine(_tempDirectory, "CPConfig.xml");
            File.WriteAllText(configPath, "<cp_config><printer_cfg>" + string.Concat(printers) + "</printer_cfg></cp_config>");
            var library = new PrinterLibrary("tester");
            library.LoadPrinters(configPath);
            return library;
        }

        /// <summary>
        /// print_path carries the destination, which depends on the type: the PDF file, the e-mail
        /// addresses separated by ';', the fax number or the e-Net destination.
        /// </summary>
        private static string Printer(int id, string type, int pos, string printPath)
        {
            return $"<printer><id>{id}</id><type>{type}</type><label>P{id}</label><name>P{id}</name><icon>printer.ico</icon>" +
                $"<pos>{pos}</pos><print_path>{printPath}</print_path></printer>";
        }

        /// <summary>
        /// The group lists its members as printer_id elements, which refer to printer ids in the
        /// same configuration.
        /// </summary>
        private static string Group(int id, int pos, params int[] printerIds)
        {
            return $"<group><id>{id}</id><type>GROUP_PRINTER</type><label>G{id}</label><name>G{id}</name><icon>printer_group.ico</icon>" +
                $"<pos>{pos}</pos>{string.Concat(printerIds.Select(printerId => $"<printer_id>{printerId}</printer_id>"))}</group>";
        }
    }
}
