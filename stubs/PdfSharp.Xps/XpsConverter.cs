/*
 * Stand-in for PdfSharp.Xps.XpsConverter of the PdfSharp.Xps library, which no registry serves here.
 * Writes a PDF with one page, of the same size, per page of the XPS document; the pages' content is not drawn.
 */
using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        public static void Convert(XpsDocument xpsDocument, string pdfFilename, int docIndex)
        {
            using (var pdfDocument = new PdfDocument())
            {
                foreach (Tuple<double, double> size in xpsDocument.GetPageSizes(docIndex))
                {
                    PdfPage page = pdfDocument.AddPage();
                    page.Width = XUnit.FromPresentation(size.Item1);
                    page.Height = XUnit.FromPresentation(size.Item2);
                }
                pdfDocument.Save(pdfFilename);
            }
        }
    }
}
