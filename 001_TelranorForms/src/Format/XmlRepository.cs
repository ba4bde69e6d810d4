/*
 * Stores number sequences as elements under one XML root, each carrying an id, the next number and
 * the last reset date. Every call loads or saves the whole file. IOExceptions are retried a second
 * apart, and other failures give null or false instead of throwing. Attempt counters are instance
 * fields reset at the start of each public call, so concurrent calls on one instance share them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Telranor.Forms.Format
{
    public class XmlRepository : IRepository
    {
        /// <summary>
        /// The check ++count &lt;= 3 lets counts 1 to 3 retry, so a file gets up to four tries in
        /// all.
        /// </summary>
        private const int MAX_LOAD_ATTEMPTS = 3;
        private const int MAX_SAVE_ATTEMPTS = 3;
        private readonly string _xmlPath;
        private int _loadAttemptCount;
        private int _saveAttemptCount;

        public XmlRepository(string xmlPath)
        {
            _xmlPath = xmlPath;
        }

        public async Task<Sequence> GetSequenceById(string id)
        {
            // The counter is reset so each lookup gets the full retry budget.
            _loadAttemptCount = 0;
            XDocument xDocument = await LoadFile();
            if (xDocument == null)
            {
                return null;
            }

            // Takes the first element whose id matches; a missing id returns null.
            XElement element = GetElementBySequenceId(id, xDocument);
            if (element != null)
            {
                return ElementToSequence(element);
            }

            return null;
        }

        private async Task<XDocument> LoadFile()
        {
            try
            {
                return XDocument.Load(_xmlPath);
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException || ex is FileNotFoundException || ex is ArgumentException || ex is XmlException)
            {
                // Missing directories or files, bad paths and malformed XML give null at once. The
                // first two are IOException subclasses, so this clause must stay above the
                // IOException clause or they would be retried.
                return null;
            }
            catch (IOException)
            {
                // Other IOExceptions, such as a file held by another process, wait a second and
                // try again until the budget is spent.
                if (++_loadAttemptCount <= MAX_LOAD_ATTEMPTS)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    return await LoadFile();
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<bool> SetSequence(Sequence sequence)
        {
            _loadAttemptCount = 0;
            XDocument xDocument = await LoadFile();
            if (xDocument == null)
            {
                // A file that is there but cannot be read is not replaced, so no stored sequence is lost.
                if (File.Exists(_xmlPath))
                {
                    return false;
                }
                // The file is absent: its directory is created if needed and a fresh document is
                // started.
                string directoryName = Path.GetDirectoryName(_xmlPath);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                xDocument = CreateNewXmlDocument();
            }

            // Removing the earlier element first means the new element replaces the record rather
            // than adding a second one; it is appended at the end of the root.
            XElement element = GetElementBySequenceId(sequence.Id, xDocument);
            if (element != null)
            {
                element.Remove();
            }

            xDocument.Root.Add(SequenceToElement(sequence));
            // The save budget is reset for each store.
            _saveAttemptCount = 0;
	        return await SaveXmlDocument(xDocument);
        }

        private async Task<bool> SaveXmlDocument(XDocument xDocument)
        {
            try
            {
                // Overwrites the entire file with the in-memory document.
                xDocument.Save(_xmlPath);
                return true;
            }
            catch (IOException)
            {
                if (++_saveAttemptCount <= MAX_SAVE_ATTEMPTS)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    return await SaveXmlDocument(xDocument);
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private XDocument CreateNewXmlDocument()
        {
            // Lookups walk every child of the root, whatever its element name.
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("sequences"));
        }

        private XElement GetElementBySequenceId(string id, XDocument xDocument)
        {
            // Ids compare as exact strings; an element without an id reads as null and matches
            // only a null id.
            foreach (XElement element in xDocument.Root.Elements())
            {
                if ((string)element.Attribute("id") == id)
                {
                    return element;
                }
            }

            return null;
        }

        private Sequence ElementToSequence(XElement element)
        {
            // last_reset is parsed in the current culture, and SequenceToElement writes it as a
            // short date string in the current culture, so both must run under the same culture to
            // round-trip.
            return new Sequence
            {
                Id = (string) element.Attribute("id"),
                NextNumber = Conversion.StringToInt((string)element.Attribute("next_number"), 0),
                LastReset = DateTime.Parse((string)element.Attribute("last_reset"))
            };
        }

        private XElement SequenceToElement(Sequence sequence)
        {
            XElement xElement = new XElement("sequence");
            xElement.Add(new XAttribute("id", sequence.Id));
            xElement.Add(new XAttribute("next_number", sequence.NextNumber));
            // Only the date is kept, so a reset at 14:30 reads back as midnight of that day.
            xElement.Add(new XAttribute("last_reset", sequence.LastReset.ToShortDateString()));
            return xElement;
        }
    }
}
