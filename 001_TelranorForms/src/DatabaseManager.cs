/*
 * Stores form templates, form instances and their saved field values in a Firebird database, and
 * rebuilds forms from them. Initialize must run first: it sets the connection string, reads the
 * schema version from form_settings, creates tables and a stored procedure on a fresh database and
 * then advances the version. Saving goes template, then instance, then each unsaved save event
 * with its fields and values in one transaction. Loading walks the same chain back down, from form
 * instance to template and from save events to fields to values, with one query per parent row.
 * All SQL goes through the one shared adapter.
 */
using System;
using System.Collections.Generic;
using Telranor.Forms.Info;
using NLog;

namespace Telranor.Forms
{
    class DatabaseManager
    {
        /// <summary>
        /// Shared by every method; its connection string is set only by Initialize, so the other
        /// methods assume Initialize has already run.
        /// </summary>
        private FirebirdAdapter _databaseAdapter = new FirebirdAdapter();

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds -1 when no version row could be read, 0 before the first upgrade and 1 afterwards;
        /// CreateTables, CreateStoredProcedures and UpdateDatabase all branch on it.
        /// </summary>
        private int _schemaVersion;

        /// <summary>
        /// Returns false without a message when the database cannot be reached. Any exception from
        /// the setup steps is logged, shown in a message box and also turned into false.
        /// </summary>
        public bool Initialize(string databasePath)
        {
            try
            {
                _databaseAdapter.InitializeConnectionString(databasePath);

                if (!CanConnect())
                    return false;

                // Read before any table is created, so on an empty database the settings query
                // fails and this yields -1, which makes the next two calls build the schema.
                _schemaVersion = GetSchemaVersion();

                CreateTables();
                CreateStoredProcedures();
                // Must come after CreateTables, since it writes into form_settings.
                UpdateDatabase();

                return true;
            }

            catch (Exception e)
            {
                var message = string.Format("Error opening database:\n{0}\n({1})", databasePath, e.Message);

                _logger.Log(LogLevel.Error, message);
                System.Windows.Forms.MessageBox.Show(message);

                return false;
            }
        }

        public bool CanConnect()
        {
            return _databaseAdapter.CanConnect();
        }

        /// <summary>
        /// Yields -1 when the query fails or the stored value is null or empty, because
        /// Convert.ToString turns a null value into an empty string. Otherwise the text is
        /// converted by Conversion.StringToInt with 0 passed as its second argument.
        /// </summary>
        private int GetSchemaVersion()
        {
            string version;

            if (GetSetting("schema_version", out version))
                if (!string.IsNullOrEmpty(version))
                    return Conversion.StringToInt(version, 0);

            return -1;
        }

        /// <summary>
        /// Inserts the version row, for databases that have no row yet, and updates the cached
        /// field only when the insert succeeds.
        /// </summary>
        private bool AddSchemaVersion(int version)
        {
            if (AddSetting("schema_version", version))
            {
                _schemaVersion = version;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates an existing version row. If no row matches, the outcome depends on what the
        /// adapter reports for an update that touches nothing.
        /// </summary>
        private bool SetSchemaVersion(int version)
        {
            if (SetSetting("schema_version", version))
            {
                _schemaVersion = version;
                return true;
            }

            return false;
        }

        /// <summary>
        /// settingValue is set to an empty string first, so callers get a defined value even when
        /// the query fails.
        /// </summary>
        private bool GetSetting(string settingName, out string settingValue)
        {
            settingValue = "";

            const string sql = @"SELECT setting_value FROM form_settings
                WHERE
                    setting_name = @setting_name;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("setting_name", settingName);

            object value;

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out value))
            {
                settingValue = Convert.ToString(value);

                _logger.Log(LogLevel.Info,
                    string.Format("Success getting {0} ({1})", settingName, settingValue));

                return true;
            }

            _logger.Log(LogLevel.Error, string.Format("Error getting {0}", settingName));
            return false;
        }

        /// <summary>
        /// The overloads taking an int only format the number as a string, because setting_value is
        /// a VARCHAR column.
        /// </summary>
        private bool SetSetting(string settingName, int settingValue)
        {
            return SetSetting(settingName, settingValue.ToString());
        }

        private bool SetSetting(string settingName, string settingValue)
        {
            const string sql = @"UPDATE form_settings
            SET
                setting_value = @setting_value
            WHERE
                setting_name = @setting_name;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("setting_name", settingName);
            parameters.Add("setting_value", settingValue);

            if (_databaseAdapter.ExecuteNonQuery(sql, parameters))
            {
                _logger.Log(LogLevel.Info,
                    string.Format("Success setting {0} to {1}", settingName, settingValue));

                return true;
            }

            _logger.Log(LogLevel.Error,
                string.Format("Error setting {0} to {1}", settingName, settingValue));
            return false;
        }

        private bool AddSetting(string settingName, int settingValue)
        {
            return AddSetting(settingName, settingValue.ToString());
        }

        private bool AddSetting(string settingName, string settingValue)
        {
            const string sql = @"INSERT INTO form_settings (
                setting_name,
                setting_value)
            VALUES (
                @setting_name,
                @setting_value);";

            var parameters = new Dictionary<string, object>();
            parameters.Add("setting_name", settingName);
            parameters.Add("setting_value", settingValue);

            if (_databaseAdapter.ExecuteNonQuery(sql, parameters))
            {
                _logger.Log(LogLevel.Info,
                    string.Format("Success adding setting: {0} ({1})", settingName, settingValue));

                return true;
            }

            _logger.Log(LogLevel.Error, string.Format("Error adding setting: {0} to {1}", settingName, settingValue));
            return false;
        }

        /// <summary>
        /// Runs for both -1 and 0, so a database already at version 0 also gets the CREATE
        /// statements. Each result is ignored, so a table that already exists does not stop the
        /// rest.
        /// </summary>
        private void CreateTables()
        {
            if (_schemaVersion <= 0)
            {
                const string createFormSettings = @"CREATE TABLE form_settings (
                    setting_name VARCHAR(128) NOT NULL PRIMARY KEY,

                    setting_value VARCHAR(255)
                    );";
                _databaseAdapter.ExecuteNonQuery(createFormSettings, null);

                // Unlike the other tables, this one has no primary key. A template is identified
                // by guid and revision together, and SaveTemplate checks for that pair before it
                // inserts.
                const string createFormTemplates = @"CREATE TABLE form_templates (
                    guid CHAR(38) NOT NULL,

                    revision INTEGER NOT NULL,
                    form_name VARCHAR(255) NOT NULL,

                    date_created TIMESTAMP NOT NULL,
                    date_added TIMESTAMP NOT NULL,

                    xml BLOB SUB_TYPE TEXT
                    );";
                _databaseAdapter.ExecuteNonQuery(createFormTemplates, null);

                const string createFormInstances = @"CREATE TABLE form_instances (
                    guid CHAR(38) NOT NULL PRIMARY KEY,
                    template_guid CHAR(38) NOT NULL,
                    template_revision INTEGER NOT NULL,

                    date_added TIMESTAMP NOT NULL
                    );";
                _databaseAdapter.ExecuteNonQuery(createFormInstances, null);

                const string createFormSaveEvents = @"CREATE TABLE form_save_events (
                    guid CHAR(38) NOT NULL PRIMARY KEY,
                    form_guid CHAR(38) NOT NULL,

                    author VARCHAR(255) NOT NULL,

                    date_created TIMESTAMP NOT NULL,
                    date_added TIMESTAMP NOT NULL
                    );";
                _databaseAdapter.ExecuteNonQuery(createFormSaveEvents, null);

                const string createFormFields = @"CREATE TABLE form_fields (
                    guid CHAR(38) NOT NULL PRIMARY KEY,

                    save_event_guid CHAR(38) NOT NULL,

                    name VARCHAR(255) NOT NULL
                    );";
                _databaseAdapter.ExecuteNonQuery(createFormFields, null);

                const string createFormFieldValues = @"CREATE TABLE form_field_values (
                    guid CHAR(38) NOT NULL PRIMARY KEY,

                    field_guid CHAR(38) NOT NULL,

                    field_value VARCHAR(1024)
                    );";
                _databaseAdapter.ExecuteNonQuery(createFormFieldValues, null);
            }
        }

        /// <summary>
        /// Guarded by the same version check as CreateTables, and its result is ignored in the same
        /// way.
        /// </summary>
        private void CreateStoredProcedures()
        {
            if (_schemaVersion <= 0)
            {
                // The procedure returns the earliest and latest DATE_CREATED over all save events
                // of all forms. The names are quoted, so they are stored exactly in upper case.
                const string createGetFormDateRange = @"CREATE PROCEDURE ""GET_FORM_DATE_RANGE""
                    RETURNS
                    (
                      ""MIN_TIMESTAMP"" TIMESTAMP,
                      ""MAX_TIMESTAMP"" TIMESTAMP
                    )
                    AS
                        BEGIN

                            SELECT MIN(DATE_CREATED) FROM FORM_SAVE_EVENTS INTO :MIN_TIMESTAMP;

                            SELECT MAX(DATE_CREATED) FROM FORM_SAVE_EVENTS INTO :MAX_TIMESTAMP;

                            EXIT;
                        END";
                _databaseAdapter.ExecuteNonQuery(createGetFormDateRange, null);
            }
        }

        /// <summary>
        /// Steps chain within one call. Starting at -1, AddSchemaVersion(0) sets the field to 0, so
        /// the second test also passes and the version ends at 1. Starting at 0, only the update
        /// runs. At 1 or above, nothing happens. If the insert fails, the field stays -1 and the
        /// second step is skipped.
        /// </summary>
        private void UpdateDatabase()
        {
            if (_schemaVersion == -1)
            {
                AddSchemaVersion(0);
            }

            if (_schemaVersion == 0)
            {
                SetSchemaVersion(1);
            }
        }

        /// <summary>
        /// Returns true at once when this guid and revision are already stored, so an existing
        /// template is never overwritten.
        /// </summary>
        public bool SaveTemplate(Form form)
        {
            if (TemplateExists(form.Template.Guid, form.Template.Revision))
                return true;

            var xmlWriter = new Writer();

            // The writer is placed on the form before the two Save calls, which write root and
            // template XML into it in that order. The collected string becomes the xml column.
            form._xmlWriter = xmlWriter;
            form.SaveRootToXml();
            form.SaveTemplateToXml();

            const string sql = @"INSERT INTO form_templates (
                guid,
                revision,
                form_name,
                date_created,
                date_added,
                xml)
            VALUES (
                @guid,
                @revision,
                @form_name,
                @date_created,
                @date_added,
                @xml);";

            var parameters = new Dictionary<string, object>();
            parameters.Add("guid", Conversion.GuidToString(form.Template.Guid));
            parameters.Add("revision", form.Template.Revision);
            parameters.Add("form_name", form.Template.FormName);
            // Dates are stored as UTC strings made from local time; date_added is the moment of
            // saving, not a value taken from the form.
            parameters.Add("date_created", Conversion.LocalDateTimeToUtcString(form.Template.DateCreated));
            parameters.Add("date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now));
            parameters.Add("xml", xmlWriter.GetString());

            return _databaseAdapter.ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// Reports true only when the query succeeds and returns a row. A failed query counts as
        /// "not stored", so SaveTemplate goes on to attempt the insert.
        /// </summary>
        private bool TemplateExists(Guid templateGuid, int templateRevision)
        {
            const string sql = @"SELECT guid FROM form_templates
                WHERE
                    guid = @guid AND
                    revision = @revision;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("guid", Conversion.GuidToString(templateGuid));
            parameters.Add("revision", templateRevision);

            object obj;

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out obj))
                if (obj != null)
                    return true;

            return false;
        }

        /// <summary>
        /// Template and instance must exist before any save event is written; a failure there stops
        /// at once. Save events that are already stored are skipped, so calling this again adds
        /// only new ones.
        /// </summary>
        public bool SaveForm(Form form)
        {
            if (!SaveTemplate(form))
                return false;

            if (!SaveFormInstance(form))
                return false;

            bool success = true;

            foreach (var saveEvent in form.Data.SaveEvents)
            {
                if (!SaveEventExists(saveEvent.Guid))
                {
                    // One list per save event: the event insert comes first, then each field
                    // followed by its values. All of them run in one transaction, so an event is
                    // never stored with only part of its fields.
                    var sqlStatements = new List<SqlCommandInfo>();

                    sqlStatements.Add(PrepareSaveSaveEventCommand(saveEvent, form.Data.Guid));

                    foreach (var field in saveEvent.Fields)
                    {
                        string fieldGuid;
                        // Field rows get a fresh guid each time. The out value is how the value
                        // inserts that follow get linked to this field inside the same
                        // transaction.
                        sqlStatements.Add(PrepareSaveFieldCommand(field, saveEvent.Guid, out fieldGuid));

                        foreach (var value in field.Values)
                        {
                            sqlStatements.Add(PrepareSaveFieldValueCommand(value, fieldGuid));
                        }
                    }

                    // Combined with &= so that a failed event does not stop the later ones, while
                    // the result still becomes false. For example, with three new events where the
                    // second fails, the first and third are stored and false is returned.
                    success &= _databaseAdapter.ExecuteTransaction(sqlStatements);
                }
            }

            return success;
        }

        /// <summary>
        /// An instance that already exists is left as it is and counts as success. Its revision
        /// comes from form.Data.TemplateRevision, while SaveTemplate uses form.Template.Revision.
        /// </summary>
        public bool SaveFormInstance(Form form)
        {
            if (FormInstanceExists(form.Data.Guid))
                return true;

            const string sql = @"INSERT INTO form_instances (
                guid,
                template_guid,
                template_revision,
                date_added)
            VALUES (
                @guid,
                @template_guid,
                @template_revision,
                @date_added);";

            var parameters = new Dictionary<string, object>();
            parameters.Add("guid", Conversion.GuidToString(form.Data.Guid));
            parameters.Add("template_guid", Conversion.GuidToString(form.Template.Guid));
            parameters.Add("template_revision", form.Data.TemplateRevision);
            parameters.Add("date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now));

            return _databaseAdapter.ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// Same pattern as TemplateExists: a failed query reads as "not present".
        /// </summary>
        private bool FormInstanceExists(Guid formInstanceGuid)
        {
            const string sql = @"SELECT guid FROM form_instances
                WHERE
                    guid = @guid";

            var parameters = new Dictionary<string, object>();
            parameters.Add("guid", Conversion.GuidToString(formInstanceGuid));

            object obj;

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out obj))
                if (obj != null)
                    return true;

            return false;
        }

        /// <summary>
        /// Only builds the command; nothing runs until SaveForm passes the list to
        /// ExecuteTransaction. date_created comes from the event's own time and date_added from the
        /// current time.
        /// </summary>
        private SqlCommandInfo PrepareSaveSaveEventCommand(SaveEvent saveEvent, Guid formGuid)
        {
            const string sql = @"INSERT INTO form_save_events (
                guid,
                form_guid,
                author,
                date_created,
                date_added)
            VALUES (
                @guid,
                @form_guid,
                @author,
                @date_created,
                @date_added);";

            var command = new SqlCommandInfo();
            command.SqlText = sql;

            command.Parameters.Add("guid", Conversion.GuidToString(saveEvent.Guid));
            command.Parameters.Add("form_guid", Conversion.GuidToString(formGuid));
            command.Parameters.Add("author", saveEvent.Author);
            command.Parameters.Add("date_created", Conversion.LocalDateTimeToUtcString(saveEvent.Time));
            command.Parameters.Add("date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now));

            return command;
        }

        /// <summary>
        /// SaveForm uses this check to decide whether a whole event, including its fields and
        /// values, is written again.
        /// </summary>
        private bool SaveEventExists(Guid saveEventGuid)
        {
            const string sql = @"SELECT guid FROM form_save_events
                WHERE
                    guid = @guid;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("guid", Conversion.GuidToString(saveEventGuid));

            object obj;

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out obj))
                if (obj != null)
                    return true;

            return false;
        }

        /// <summary>
        /// Field rows carry no id from the Field object. The generated guid is both stored in the
        /// row and handed back so the value rows can point to it.
        /// </summary>
        private SqlCommandInfo PrepareSaveFieldCommand(Field field, Guid saveEventGuid, out string fieldGuid)
        {
            const string sql = @"INSERT INTO form_fields (
                guid,
                save_event_guid,
                name)
            VALUES (
                @guid,
                @save_event_guid,
                @name);";

            var command = new SqlCommandInfo();
            command.SqlText = sql;
            fieldGuid = Conversion.GuidToString(Guid.NewGuid());
            command.Parameters.Add("guid", fieldGuid);
            command.Parameters.Add("save_event_guid", Conversion.GuidToString(saveEventGuid));
            command.Parameters.Add("name", field.Name);

            return command;
        }

        /// <summary>
        /// Each value becomes its own row with a new guid, so a field with three values gives three
        /// rows that share field_guid.
        /// </summary>
        private SqlCommandInfo PrepareSaveFieldValueCommand(string value, string fieldGuid)
        {
            const string sql = @"INSERT INTO form_field_values (
                guid,
                field_guid,
                field_value)
            VALUES (
                @guid,
                @field_guid,
                @field_value);";

            var command = new SqlCommandInfo();
            command.SqlText = sql;

            command.Parameters.Add("guid", Conversion.GuidToString(Guid.NewGuid()));
            command.Parameters.Add("field_guid", fieldGuid);
            command.Parameters.Add("field_value", value);

            return command;
        }

        /// <summary>
        /// Only the first row is read. Column keys are upper case because Firebird returns unquoted
        /// identifiers that way. The out values stay at an empty string and 0 when nothing is
        /// found.
        /// </summary>
        private bool GetTemplateGuidFromFormGuid(string formGuid, out string templateGuid, out int templateRevision)
        {
            templateGuid = "";
            templateRevision = 0;

            const string sql = @"SELECT template_guid, template_revision FROM form_instances
                WHERE
                    guid = @guid;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("guid", formGuid);

            List<Dictionary<string, object>> results;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out results))
                if (results.Count > 0)
                {
                    templateGuid = results[0]["TEMPLATE_GUID"] as string;
                    templateRevision = Convert.ToInt32(results[0]["TEMPLATE_REVISION"]);

                    return true;
                }

            return false;
        }

        /// <summary>
        /// Returns null when the form instance is missing or its template cannot be loaded.
        /// </summary>
        public Form LoadTemplateByFormGuid(string formGuid)
        {
            string templateGuid;
            int templateRevision;

            if (GetTemplateGuidFromFormGuid(formGuid, out templateGuid, out templateRevision))
                return LoadTemplate(templateGuid, templateRevision);

            return null;
        }

        /// <summary>
        /// Returns null when the query fails or no row matches; the new Form is then discarded.
        /// </summary>
        private Form LoadTemplate(string templateGuid, int templateRevision)
        {
            var form = new Form();

            const string sql = @"SELECT * FROM form_templates
                WHERE
                    guid = @guid AND
                    revision = @revision;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("guid", templateGuid);
            parameters.Add("revision", templateRevision);

            List<Dictionary<string, object>> results;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out results))
                if (results.Count > 0)
                {
                    var revision = Convert.ToInt32(results[0]["REVISION"]);
                    var name = results[0]["FORM_NAME"] as string;
                    // Convert.ToDateTime on the stored value usually gives a DateTime of
                    // unspecified kind, and ToLocalTime treats that as UTC. This reverses the UTC
                    // conversion done when the row was saved.
                    var dateCreated = Convert.ToDateTime(results[0]["DATE_CREATED"]).ToLocalTime();
                    var xmlReader = Reader.FromString(results[0]["XML"] as string);

                    // The XML is read first, and then the guid, revision, name and creation date
                    // from the columns are assigned over whatever it set, so the columns win.
                    form._xmlReader = xmlReader;
                    form.ReadRootFromXml();
                    form.ReadTemplateFromXml();

                    form.Template.Guid = new Guid(templateGuid);
                    form.Template.Revision = revision;
                    form.Template.FormName = name;
                    form.Template.DateCreated = dateCreated;
                    return form;
                }

            return null;
        }

        /// <summary>
        /// The guid string must parse as a Guid, or the constructor throws a FormatException. An
        /// unknown guid still returns a Data object, just with an empty save event list.
        /// </summary>
        public Data LoadFormData(string formGuid)
        {
            var data = new Data();
            data.Guid = new Guid(formGuid);
            data.SaveEvents = LoadSaveEvents(formGuid);

            return data;
        }

        /// <summary>
        /// Each row triggers a query for its fields, and each field a query for its values, so
        /// loading costs one query per event and per field. A failed query yields an empty list
        /// rather than an error.
        /// </summary>
        private List<SaveEvent> LoadSaveEvents(string formGuid)
        {
            var saveEvents = new List<SaveEvent>();

            const string sql = @"SELECT * FROM form_save_events
                WHERE
                    form_guid = @form_guid;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("form_guid", formGuid);

            List<Dictionary<string, object>> results;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out results))
                foreach (var resultRow in results)
                {
                    var saveEvent = new SaveEvent();

                    var guid = resultRow["GUID"] as string;

                    // The string guid is parsed for the SaveEvent, and the same raw string is
                    // passed to LoadFields, because form_fields stores it as text.
                    saveEvent.Guid = new Guid(guid);
                    saveEvent.Author = resultRow["AUTHOR"] as string;
                    saveEvent.Time = Convert.ToDateTime(resultRow["DATE_CREATED"]).ToLocalTime();
                    saveEvent.Fields = LoadFields(guid);

                    saveEvents.Add(saveEvent);
                }

            return saveEvents;
        }

        /// <summary>
        /// The field row's guid is used only to find its values and is not kept on the Field.
        /// </summary>
        private List<Field> LoadFields(string saveEventGuid)
        {
            var fields = new List<Field>();

            const string sql = @"SELECT * FROM form_fields
                WHERE
                    save_event_guid = @save_event_guid;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("save_event_guid", saveEventGuid);

            List<Dictionary<string, object>> results;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out results))
                foreach (var resultRow in results)
                {
                    var field = new Field();

                    var guid = resultRow["GUID"] as string;

                    field.Name = resultRow["NAME"] as string;
                    field.Values = LoadFieldValues(guid);

                    fields.Add(field);
                }

            return fields;
        }

        /// <summary>
        /// Values come back as strings, and a NULL field_value becomes null in the list through the
        /// as cast.
        /// </summary>
        private List<string> LoadFieldValues(string fieldGuid)
        {
            var values = new List<string>();

            const string sql = @"SELECT * FROM form_field_values
                WHERE
                    field_guid = @field_guid;";

            var parameters = new Dictionary<string, object>();
            parameters.Add("field_guid", fieldGuid);

            List<Dictionary<string, object>> results;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out results))
                foreach (var resultRow in results)
                {
                    var value = resultRow["FIELD_VALUE"] as string;

                    values.Add(value);
                }

            return values;
        }
    }
}
