/*
 * Stand-in for PdfSharp.Xps.XpsModel.XpsDocument of the PdfSharp.Xps library, which no registry serves here.
 * Holds the XPS package and gives the size of each page of one fixed document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace PdfSharp.Xps.XpsModel
{
    public class XpsDocument
    {
        private const string FIXED_REPRESENTATION = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";

        private readonly Package _package;

        private XpsDocument(Package package)
        {
            _package = package;
        }

        public static XpsDocument Open(Stream stream)
        {
            return new XpsDocument(Package.Open(stream, FileMode.Open, FileAccess.Read));
        }

        // Width and height of each page in 1/96 inch, read from the FixedPage parts.
        internal List<Tuple<double, double>> GetPageSizes(int docIndex)
        {
            PackageRelationship root = _package.GetRelationshipsByType(FIXED_REPRESENTATION).First();
            Uri sequenceUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), root.TargetUri);
            XElement sequence = ReadPart(sequenceUri);
            XElement documentReference = sequence.Elements(sequence.Name.Namespace + "DocumentReference").ElementAt(docIndex);
            Uri documentUri = PackUriHelper.ResolvePartUri(sequenceUri, new Uri((string)documentReference.Attribute("Source"), UriKind.Relative));
            XElement document = ReadPart(documentUri);

            var sizes = new List<Tuple<double, double>>();
            foreach (XElement pageContent in document.Elements(document.Name.Namespace + "PageContent"))
            {
                Uri pageUri = PackUriHelper.ResolvePartUri(documentUri, new Uri((string)pageContent.Attribute("Source"), UriKind.Relative));
                XElement page = ReadPart(pageUri);
                sizes.Add(Tuple.Create(double.Parse((string)page.Attribute("Width"), CultureInfo.InvariantCulture),
                                       double.Parse((string)page.Attribute("Height"), CultureInfo.InvariantCulture)));
            }
            return sizes;
        }

        private XElement ReadPart(Uri partUri)
        {
            using (Stream stream = _package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
            {
                return XDocument.Load(stream).Root;
            }
        }
    }
}
