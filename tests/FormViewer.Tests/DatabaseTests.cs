/*
 * Integration tests that run MySqlDatabaseManager and FirebirdDatabaseManager through
 * IDatabaseManager against live local servers and check that a saved form reads back unchanged.
 * xUnit builds a new instance of the class for each test, so the constructor sets the static
 * Settings values before every test. Every test calls Initialize before any other manager method.
 * MakeForm and MakeSaveEvent give each form, template and save event a fresh GUID, so rows left by
 * earlier runs cannot match. AssertLoadedForm compares the template fields directly and the save
 * events through their text form from Describe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telranor.Forms;
using Info = Telranor.Forms.Info;
using Xunit;

namespace Telranor.Tests
{
    // Needs MariaDB and Firebird on 127.0.0.1 with the adapters' accounts and the Firebird database file, as test.sh
    // sets them up. The managers are made and initialized as MainViewerWindow.InitializeDatabase does.
    public class DatabaseTests
    {
        /// <summary>
        /// Used both as Settings.DatabasePath and inside the connection string for the unreachable
        /// server in UnknownGuidLoadsNothingAndAnAbsentServerCannotConnect.
        /// </summary>
        private const string FirebirdDatabasePath = "/tmp/formviewer-firebird/forms.fdb";

        /// <summary>
        /// Settings is static and stays set for the whole process, so each test resets these values
        /// itself rather than depending on which test ran first.
        /// </summary>
        public DatabaseTests()
        {
            Settings.DatabaseServerIp = "127.0.0.1";
            Settings.DatabasePath = FirebirdDatabasePath;
        }

        [Fact]
        public void MySqlInitializeBuildsSchema4OnAnEmptyServerAndAgainLeavesIt()
        {
            // The adapter is used directly, outside the manager, to drop the database so
            // Initialize starts on an empty server, and later to read the stored schema row.
            var adapter = new MySqlAdapter();
            adapter.InitializeConnectionString(Settings.DatabaseServerIp);
            adapter.SetDatabaseInConnectionString(false);
            Assert.True(adapter.ExecuteNonQuery("DROP DATABASE IF EXISTS carepoint"));

            IDatabaseManager database = new MySqlDatabaseManager();
            Assert.True(database.Initialize(Settings.DatabaseServerIp));
            // A second Initialize on the schema the first one just built must also succeed. The
            // single-row check below shows that it does not add a second schema_version row.
            Assert.True(database.Initialize(Settings.DatabaseServerIp));

            adapter.SetDatabaseInConnectionString(true);
            Assert.True(adapter.ExecuteReader("SELECT setting_value FROM form_settings WHERE setting_name = @name",
                new Dictionary<string, object> { { "name", "schema_version" } }, out List<Dictionary<string, object>> rows));
            // Assert.Single fails if there are two rows, so a repeated Initialize that inserted
            // the setting again would fail here, as would any version other than 4.
            Assert.Equal("4", Assert.Single(rows)["setting_value"]);
        }

        [Fact]
        public void MySqlSaveFormLoadsBackByGuidByIdAndBySaveEventAndASecondSaveStoresOnlyTheNewSaveEvent()
        {
            IDatabaseManager database = new MySqlDatabaseManager();
            Assert.True(database.Initialize(Settings.DatabaseServerIp));
            Info.Form form = MakeForm();

            // MakeForm never sets form.Data.Id, so the lookups by Id below depend on the value
            // SaveForm leaves there.
            Assert.True(database.SaveForm(form));
            string formGuid = Conversion.GuidToString(form.Data.Guid);
            AssertLoadedForm(form, database.LoadTemplate(formGuid), database.LoadFormData(formGuid));
            AssertLoadedForm(form, database.LoadTemplate(form.Data.Id), database.LoadFormData(form.Data.Id));
            Assert.Equal("patient,42", database.LoadFormData(formGuid).KeyValueString);
            // A save event's GUID must lead back to the GUID of the form that holds it; the second
            // event is used so the lookup is not limited to the first row.
            Assert.Equal(formGuid, database.GetFormGuidFromSaveEventGuid(Conversion.GuidToString(form.Data.SaveEvents[1].Guid)));

            // The form now has three save events, two of them already stored. Describe compares
            // the events in order, so the second SaveForm must store only the third event:
            // duplicating or dropping either of the first two would change the sequence.
            form.Data.SaveEvents.Add(MakeSaveEvent("Third", new DateTime(2024, 3, 3, 12, 0, 0), ("Notes", new[] { "later" })));
            Assert.True(database.SaveForm(form));
            AssertLoadedForm(form, database.LoadTemplate(formGuid), database.LoadFormData(formGuid));
        }

        [Fact]
        public void FirebirdInitializeOnTheNewDatabaseFileAndSaveFormLoadsBackByGuidAndBySaveEvent()
        {
            IDatabaseManager database = new FirebirdDatabaseManager();
            // Firebird's Initialize receives the database file path where MySQL's receives the
            // server IP.
            Assert.True(database.Initialize(Settings.DatabasePath));
            Info.Form form = MakeForm();

            Assert.True(database.SaveForm(form));
            string formGuid = Conversion.GuidToString(form.Data.Guid);
            AssertLoadedForm(form, database.LoadTemplate(formGuid), database.LoadFormData(formGuid));
            Assert.Equal(formGuid, database.GetFormGuidFromSaveEventGuid(Conversion.GuidToString(form.Data.SaveEvents[1].Guid)));
        }

        [Fact]
        public void UnknownGuidLoadsNothingAndAnAbsentServerCannotConnect()
        {
            string unknownGuid = Conversion.GuidToString(Guid.NewGuid());
            IDatabaseManager mySql = new MySqlDatabaseManager();
            Assert.True(mySql.Initialize(Settings.DatabaseServerIp));
            // An unknown GUID gives null from LoadTemplate and from GetFormGuidFromSaveEventGuid.
            // LoadFormData instead returns an object whose SaveEvents list is empty, not null.
            Assert.Null(mySql.LoadTemplate(unknownGuid));
            Assert.Empty(mySql.LoadFormData(unknownGuid).SaveEvents);
            Assert.Null(mySql.GetFormGuidFromSaveEventGuid(unknownGuid));

            IDatabaseManager firebird = new FirebirdDatabaseManager();
            Assert.True(firebird.Initialize(Settings.DatabasePath));
            Assert.Null(firebird.LoadTemplate(unknownGuid));
            Assert.Empty(firebird.LoadFormData(unknownGuid).SaveEvents);
            Assert.Null(firebird.GetFormGuidFromSaveEventGuid(unknownGuid));

            // Nothing listens on port 3099.
            IDatabaseManager absent = new FirebirdDatabaseManager();
            // A Firebird path in the form host/port:file names port 3099. Initialize reports
            // false, and CanConnect stays false afterwards.
            Assert.False(absent.Initialize("127.0.0.1/3099:" + FirebirdDatabasePath));
            Assert.False(absent.CanConnect());
        }

        /// <summary>
        /// Template and data share revision 3. The first save event holds a field with two values,
        /// so the order of values is checked as well as their count.
        /// </summary>
        private static Info.Form MakeForm()
        {
            var form = new Info.Form();
            form.Template.Guid = Guid.NewGuid();
            form.Template.Revision = 3;
            form.Template.FormName = "Admission";
            form.Template.DateCreated = new DateTime(2024, 1, 2, 3, 4, 5);
            form.Data.Guid = Guid.NewGuid();
            form.Data.TemplateRevision = 3;
            form.Data.KeyValueString = "patient,42";
            form.Data.SaveEvents = new List<Info.SaveEvent>
            {
                MakeSaveEvent("First", new DateTime(2024, 3, 1, 9, 30, 0), ("Name", new[] { "Ann" }), ("Allergies", new[] { "nuts", "dust" })),
                MakeSaveEvent("Second", new DateTime(2024, 3, 2, 10, 0, 0), ("Name", new[] { "Ann B." }))
            };
            return form;
        }

        /// <summary>
        /// Each tuple becomes one Info.Field, with its value array turned into a List.
        /// </summary>
        private static Info.SaveEvent MakeSaveEvent(string author, DateTime time, params (string Name, string[] Values)[] fields)
        {
            return new Info.SaveEvent
            {
                Guid = Guid.NewGuid(),
                Author = author,
                Time = time,
                Fields = fields.Select(field => new Info.Field { Name = field.Name, Values = field.Values.ToList() }).ToList()
            };
        }

        /// <summary>
        /// The template and the data come from separate loads (LoadTemplate and LoadFormData) and
        /// are checked separately. DateCreated must match exactly.
        /// </summary>
        private static void AssertLoadedForm(Info.Form expected, Info.Form template, Info.Data data)
        {
            Assert.Equal(expected.Template.Guid, template.Template.Guid);
            Assert.Equal(expected.Template.Revision, template.Template.Revision);
            Assert.Equal(expected.Template.FormName, template.Template.FormName);
            Assert.Equal(expected.Template.DateCreated, template.Template.DateCreated);
            Assert.Equal(expected.Data.Guid, data.Guid);
            Assert.Equal(Describe(expected.Data.SaveEvents), Describe(data.SaveEvents));
        }

        /// <summary>
        /// Gives one line per save event: GUID, author, time in sortable format to the second, then
        /// name=v1|v2 pairs joined by "; ". For example, the first event in MakeForm ends in
        /// "Name=Ann; Allergies=nuts|dust". Assert.Equal compares these sequences in order, so
        /// events, fields and values must all come back in the order they were saved.
        /// </summary>
        private static IEnumerable<string> Describe(List<Info.SaveEvent> saveEvents)
        {
            return saveEvents.Select(saveEvent => saveEvent.Guid + " " + saveEvent.Author + " " + saveEvent.Time.ToString("s") + ": "
                + string.Join("; ", saveEvent.Fields.Select(field => field.Name + "=" + string.Join("|", field.Values))));
        }
    }
}
