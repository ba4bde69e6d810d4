/*
 * Tests Forms.Hl7.Manager.Export, which writes the form's field values as an XML file into
 * Settings.Hl7ExportPath. Each test instance gets its own unused folder name, and Dispose removes
 * that folder if it was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Telranor.Forms;
using Info = Telranor.Forms.Info;
using Xunit;

namespace Telranor.Tests
{
    public class Hl7Tests : IDisposable
    {
        private readonly string _exportDirectory = Path.Combine(Path.GetTempPath(), "hl7-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_exportDirectory))
            {
                Directory.Delete(_exportDirectory, true);
            }
        }

        [Fact]
        public void ExportWritesTheLatestValuesOfEachFieldIntoTheExportFolder()
        {
            Directory.CreateDirectory(_exportDirectory);
            Settings.Hl7ExportPath = _exportDirectory;

            Assert.True(new Forms.Hl7.Manager().Export(MakeForm()));

            string file = Assert.Single(Directory.GetFiles(_exportDirectory));
            // The file name ends in a timestamp with milliseconds, so two exports in the same
            // second get different names.
            Assert.Matches(@"hl7_export__\d{4}_\d\d_\d\d__\d\d_\d\d_\d\d__\d{3}\.xml$", file);
            XElement root = XDocument.Load(file).Root;
            Assert.Equal("1", root.Attribute("version").Value);
            // Name is set in both save events, and only the second value ("Ann B.") is written.
            // Allergies appears only in the first event and keeps both of its values. Fields come
            // out in the order they first appear.
            Assert.Equal(new[] { "Name=Ann B.", "Allergies=nuts|dust" },
                root.Elements("field").Select(field => field.Element("name").Value + "=" + string.Join("|", field.Elements("value").Select(value => value.Value))));
        }

        [Fact]
        public void ExportIsFalseWhenTheExportFolderIsMissing()
        {
            // This test never creates the folder, so Export must return false.
            Settings.Hl7ExportPath = _exportDirectory;

            Assert.False(new Forms.Hl7.Manager().Export(MakeForm()));
        }

        private static Info.Form MakeForm()
        {
            var form = new Info.Form();
            form.Data.SaveEvents = new List<Info.SaveEvent>
            {
                new Info.SaveEvent { Fields = new List<Info.Field> { Field("Name", "Ann"), Field("Allergies", "nuts", "dust") } },
                new Info.SaveEvent { Fields = new List<Info.Field> { Field("Name", "Ann B.") } }
            };
            return form;
        }

        private static Info.Field Field(string name, params string[] values)
        {
            return new Info.Field { Name = name, Values = values.ToList() };
        }
    }
}
