/*
 * Round-trip tests of the Info.Form XML format: Writer collects the root, template and data
 * sections, and Reader reads them back into a new Form. Both tests call the save methods and the
 * read methods in the same order: root, then template, then data.
 */
using System;
using System.IO;
using System.Linq;
using Telranor.Forms.Info;
using Xunit;

namespace Telranor.Tests
{
    public class InfoModelTests
    {
        /// <summary>
        /// The values include a multi-line string and an empty string, so the tests check that both
        /// survive the XML round trip as written.
        /// </summary>
        private static Form NewForm()
        {
            var form = new Form();
            form.Template.Guid = Guid.NewGuid();
            form.Template.Revision = 3;
            form.Template.FormName = "Admission";
            form.Template.Pages.Add(new Page { Width = 816, Height = 1056 });
            form.Data.Guid = Guid.NewGuid();
            form.Data.TemplateRevision = 3;
            form.Data.KeyValueString = "ward,4,bed,12";
            form.Data.SaveEvents.Add(new SaveEvent
            {
                Guid = Guid.NewGuid(),
                Author = "nurse",
                Time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local),
                Fields =
                {
                    new Field { Name = "allergies", Values = { "nuts", "line one\nline two" } },
                    new Field { Name = "remarks", Values = { "" } }
                }
            });
            return form;
        }

        [Fact]
        public void FormFileKeepsTemplateAndData()
        {
            Form form = NewForm();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".gdf");
            // The Save*ToXml methods write into _xmlWriter, so it is assigned before they are
            // called.
            form._xmlWriter = new Writer();
            form.SaveRootToXml();
            form.SaveTemplateToXml();
            form.SaveDataToXml();
            Assert.True(form._xmlWriter.SaveFile(path));

            var read = new Form { _xmlReader = Reader.FromFile(path) };
            // The file is deleted before the Read*ToXml calls, so these tests pass only if
            // Reader.FromFile has already loaded the content.
            File.Delete(path);
            read.ReadRootFromXml();
            read.ReadTemplateFromXml();
            read.ReadDataFromXml();

            Assert.Equal(form.Template.Guid, read.Template.Guid);
            Assert.Equal(3, read.Template.Revision);
            Assert.Equal("Admission", read.Template.FormName);
            Assert.Equal(1056, Assert.Single(read.Template.Pages).Height);
            Assert.Equal(form.Data.Guid, read.Data.Guid);
            Assert.Equal(3, read.Data.TemplateRevision);
            Assert.Equal("ward,4,bed,12", read.Data.KeyValueString);
            SaveEvent saveEvent = Assert.Single(read.Data.SaveEvents);
            Assert.Equal(form.Data.SaveEvents[0].Guid, saveEvent.Guid);
            Assert.Equal("nurse", saveEvent.Author);
            // DateTime equality compares ticks and ignores Kind, so this requires the exact local
            // time to come back, not its kind.
            Assert.Equal(form.Data.SaveEvents[0].Time, saveEvent.Time);
            Assert.Equal(new[] { "allergies", "remarks" }, saveEvent.Fields.Select(f => f.Name));
            Assert.Equal(new[] { "nuts", "line one\nline two" }, saveEvent.Fields[0].Values);
            // An empty value comes back as one empty string rather than being dropped.
            Assert.Equal(new[] { "" }, saveEvent.Fields[1].Values);
        }

        // The database managers store the root and template alone and read them back with Reader.FromString.
        [Fact]
        public void TemplateXmlHoldsNoData()
        {
            Form form = NewForm();
            form._xmlWriter = new Writer();
            form.SaveRootToXml();
            form.SaveTemplateToXml();

            // Only root and template were written. ReadDataFromXml on this XML must leave Data
            // with Guid.Empty and no save events instead of failing.
            var read = new Form { _xmlReader = Reader.FromString(form._xmlWriter.GetString()) };
            read.ReadRootFromXml();
            read.ReadTemplateFromXml();
            read.ReadDataFromXml();

            Assert.Equal(form.Template.Guid, read.Template.Guid);
            Assert.Single(read.Template.Pages);
            Assert.Equal(Guid.Empty, read.Data.Guid);
            Assert.Empty(read.Data.SaveEvents);
        }
    }
}
