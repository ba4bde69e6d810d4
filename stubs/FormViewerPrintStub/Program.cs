/*
 * Stand-in for two things that cannot run here: the viewer's print command
 * (FormViewer.exe action=print "path=<form>" "printer_name=<queue>" ["printer_server=<server>"], a WPF program)
 * and the "GD PDF" printer driver, which writes what is printed to it to the PDF file named by the registry value
 * HKCU\Software\GD PDF\OutputFile. The printing library starts it as FormViewer.exe (tests copy it to
 * Paths.GetFormViewerExePath()). It exits 1 when the form file is missing (it is not read), as the viewer does when
 * its print command fails; otherwise, when the queue is "GD PDF", it writes a one-page PDF naming the form to OutputFile,
 * and exits 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Telranor.Stubs
{
    internal static class Program
    {
        private const string GD_PDF_PRINTER_NAME = "GD PDF";

        private static int Main(string[] args)
        {
            string formPath = null;
            string printerName = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("path="))
                {
                    formPath = arg.Substring("path=".Length);
                }
                else if (arg.StartsWith("printer_name="))
                {
                    printerName = arg.Substring("printer_name=".Length);
                }
            }

            if (formPath == null || !File.Exists(formPath))
            {
                Console.Error.WriteLine("Cannot read form: " + formPath);
                return 1;
            }

            if (printerName == GD_PDF_PRINTER_NAME)
            {
                string outputFile;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\GD PDF"))
                {
                    outputFile = key?.GetValue("OutputFile") as string;
                }
                if (string.IsNullOrEmpty(outputFile))
                {
                    Console.Error.WriteLine("No GD PDF OutputFile set");
                    return 1;
                }
                File.WriteAllBytes(outputFile, CreatePdf(Path.GetFileName(formPath)));
            }

            return 0;
        }

        private static byte[] CreatePdf(string text)
        {
            string escaped = text.Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)");
            string content = "BT /F1 12 Tf 72 720 Td (" + escaped + ") Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }

            int xrefOffset = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n")
                .Append(xrefOffset).Append("\n%%EOF\n");

            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
