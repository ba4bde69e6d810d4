/*
 * Stores form templates, form instances, save events, fields and field values in a Firebird
 * database through a FirebirdAdapter, and reads them back. Initialize has to run first: it sets
 * the connection string, checks the connection, reads the schema version from form_settings,
 * creates the tables and the date-range procedure when that version is -1 or 0, and then records
 * the new version. Saving goes from the template to the instance, and then to each save event that
 * is not yet stored; each such event is written together with its fields and values in one
 * transaction. Existence checks by guid let a repeated save skip rows that are already there.
 * Loading goes the other way, from form guid to template through form_instances, and from form
 * guid to save events, fields and values through nested per-row queries.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Telranor.Forms {
    internal class FirebirdDatabaseManager : IDatabaseManager {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every query and command in this class goes through this single adapter instance, which
        /// Initialize configures.
        /// </summary>
        private readonly FirebirdAdapter _databaseAdapter = new FirebirdAdapter();
        /// <summary>
        /// -1 means no usable stored version, 0 means the base schema and 1 the current one. It
        /// changes only after a successful write through AddSchemaVersion or SetSchemaVersion.
        /// </summary>
        private int _schemaVersion;

        /// <summary>
        /// Returns false if the connection check fails or any step throws. In that case the error
        /// is logged and also shown to the user in a message box, so callers only see the boolean.
        /// </summary>
        public bool Initialize(string databasePath) {
            try {
                _databaseAdapter.InitializeConnectionString(databasePath);

                if (!CanConnect())
                    return false;

                // The version has to be read before CreateTables and CreateStoredProcedures,
                // because both use it to decide whether to run. UpdateDatabase comes last because
                // it writes into form_settings, which CreateTables creates.
                _schemaVersion = GetSchemaVersion();
                CreateTables();
                CreateStoredProcedures();
                UpdateDatabase();

                return true;
            }
            catch (Exception ex) {
                var message = "Error opening database:\n"
                              + databasePath + "\n"
                              + "(" + ex.Message + ")";
                _logger.ErrorException("Error opening database: " + databasePath, ex);
                MessageBox.Show(message);
                return false;
            }
        }

        public bool CanConnect() {
            return _databaseAdapter.CanConnect();
        }

        /// <summary>
        /// A missing row and a failed query both give -1. Convert.ToString on a null scalar gives
        /// an empty string, so a query that finds no row ends in the -1 branch as well.
        /// </summary>
        private int GetSchemaVersion() {
            if (GetSetting("schema_version", out var settingValue)) {
                if (!string.IsNullOrEmpty(settingValue))
                    return Conversion.StringToInt(settingValue);
            }

            return -1;
        }

        /// <summary>
        /// Inserts the setting row instead of updating it, for databases that have no
        /// schema_version row yet.
        /// </summary>
        private bool AddSchemaVersion(int version) {
            if (!AddSetting("schema_version", version))
                return false;
            _schemaVersion = version;
            return true;
        }

        /// <summary>
        /// Updates an existing row only. That is why the -1 case in UpdateDatabase uses
        /// AddSchemaVersion first.
        /// </summary>
        private bool SetSchemaVersion(int version) {
            if (!SetSetting("schema_version", version))
                return false;
            _schemaVersion = version;
            return true;
        }

        /// <summary>
        /// On success settingValue may still be an empty string, because a null result is converted
        /// to "".
        /// </summary>
        private bool GetSetting(string settingName, out string settingValue) {
            settingValue = "";
            var sql = @"SELECT setting_value FROM form_settings
                WHERE
                    setting_name = @setting_name;";
            var parameters = new Dictionary<string, object> {
                {"setting_name", settingName}
            };

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out var scalar)) {
                settingValue = Convert.ToString(scalar);
                _logger.Log(LogLevel.Info, string.Format("Success getting {0} ({1})", settingName, settingValue));
                return true;
            }

            _logger.Log(LogLevel.Error, string.Format("Error getting {0}", settingName));
            return false;
        }

        private bool SetSetting(string settingName, int settingValue) {
            return SetSetting(settingName, settingValue.ToString());
        }

        private bool SetSetting(string settingName, string settingValue) {
            var sql = @"UPDATE form_settings
            SET
                setting_value = @setting_value
            WHERE
                setting_name = @setting_name;";
            var parameters = new Dictionary<string, object> {
                {"setting_name", settingName},
                {"setting_value", settingValue}
            };

            if (_databaseAdapter.ExecuteNonQuery(sql, parameters)) {
                _logger.Log(LogLevel.Info, string.Format("Success setting {0} to {1}", settingName, settingValue));
                return true;
            }

            _logger.Log(LogLevel.Error, string.Format("Error setting {0} to {1}", settingName, settingValue));
            return false;
        }

        private bool AddSetting(string settingName, int settingValue) {
            return AddSetting(settingName, settingValue.ToString());
        }

        /// <summary>
        /// setting_name is the primary key of form_settings, so the database rejects a second
        /// insert of the same name.
        /// </summary>
        private bool AddSetting(string settingName, string settingValue) {
            var sql = @"INSERT INTO form_settings (
                setting_name,
                setting_value)
            VALUES (
                @setting_name,
                @setting_value);";
            var parameters = new Dictionary<string, object> {
                {"setting_name", settingName},
                {"setting_value", settingValue}
            };

            if (_databaseAdapter.ExecuteNonQuery(sql, parameters)) {
                _logger.Log(LogLevel.Info, string.Format("Success adding setting: {0} ({1})", settingName, settingValue));
                return true;
            }
            _logger.Log(LogLevel.Error, string.Format("Error adding setting: {0} to {1}", settingName, settingValue));
            return false;
        }

        /// <summary>
        /// Runs for both -1 and 0. The results of the CREATE statements are not checked, so a
        /// failed creation does not stop Initialize.
        /// </summary>
        private void CreateTables() {
            if (_schemaVersion <= 0) {
                var sql = @"CREATE TABLE form_settings (
                    setting_name VARCHAR(128) NOT NULL PRIMARY KEY,

                    setting_value VARCHAR(255)
                    );";
                _databaseAdapter.ExecuteNonQuery(sql);

                // form_templates has no primary key. A guid and revision pair stays unique only
                // because SaveTemplate checks TemplateExists before it inserts.
                sql = @"CREATE TABLE form_templates (
                    guid CHAR(38) NOT NULL,

                    revision INTEGER NOT NULL,
                    form_name VARCHAR(255) NOT NULL,

                    date_created TIMESTAMP NOT NULL,
                    date_added TIMESTAMP NOT NULL,

                    xml BLOB SUB_TYPE TEXT
                    );";
                _databaseAdapter.ExecuteNonQuery(sql);

                sql = @"CREATE TABLE form_instances (
                    guid CHAR(38) NOT NULL PRIMARY KEY,
                    template_guid CHAR(38) NOT NULL,
                    template_revision INTEGER NOT NULL,

                    date_added TIMESTAMP NOT NULL
                    );";
                _databaseAdapter.ExecuteNonQuery(sql);

                sql = @"CREATE TABLE form_save_events (
                    guid CHAR(38) NOT NULL PRIMARY KEY,
                    form_guid CHAR(38) NOT NULL,

                    author VARCHAR(255) NOT NULL,

                    date_created TIMESTAMP NOT NULL,
                    date_added TIMESTAMP NOT NULL
                    );";
                _databaseAdapter.ExecuteNonQuery(sql);

                // A field row links to its save event through save_event_guid, and a value row
                // links to its field through field_guid. A field can therefore hold several
                // values.
                sql = @"CREATE TABLE form_fields (
                    guid CHAR(38) NOT NULL PRIMARY KEY,

                    save_event_guid CHAR(38) NOT NULL,

                    name VARCHAR(255) NOT NULL
                    );";
                _databaseAdapter.ExecuteNonQuery(sql);

                sql = @"CREATE TABLE form_field_values (
                    guid CHAR(38) NOT NULL PRIMARY KEY,

                    field_guid CHAR(38) NOT NULL,

                    field_value VARCHAR(1024)
                    );";
                _databaseAdapter.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// Creates a procedure that returns the earliest and latest date_created in
        /// form_save_events. It runs after CreateTables, whose table it reads.
        /// </summary>
        private void CreateStoredProcedures() {
            if (_schemaVersion <= 0) {
                var sql = @"CREATE PROCEDURE ""GET_FORM_DATE_RANGE""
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
                _databaseAdapter.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// On a fresh database the two checks run one after the other in a single call: -1 inserts
        /// version 0, and that 0 is then updated to 1. If the insert fails, _schemaVersion stays -1
        /// and the update is skipped.
        /// </summary>
        private void UpdateDatabase() {
            if (_schemaVersion == -1) {
                AddSchemaVersion(0);
            }
            if (_schemaVersion == 0) {
                SetSchemaVersion(1);
            }
        }

        /// <summary>
        /// Returns true without writing if the same guid and revision are already stored. The
        /// template is stored once per revision, however many instances use it.
        /// </summary>
        public bool SaveTemplate(Info.Form form) {
            if (TemplateExists(form.Template.Guid, form.Template.Revision))
                return true;

            var xmlWriter = new Info.Writer();

            // The writer is handed to the form before serialising. The root is written before the
            // template, and GetString then gives the XML stored in the xml column.
            form._xmlWriter = xmlWriter;
            form.SaveRootToXml();
            form.SaveTemplateToXml();

            var sql = @"INSERT INTO form_templates (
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
            var parameters = new Dictionary<string, object> {
                {"guid", Conversion.GuidToString(form.Template.Guid)},
                {"revision", form.Template.Revision},
                {"form_name", form.Template.FormName},
                {"date_created", Conversion.LocalDateTimeToUtcString(form.Template.DateCreated)},
                {"date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now)},
                {"xml", xmlWriter.GetString()}
            };

            return _databaseAdapter.ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// True only when the query succeeds and returns a non-null guid. A failed query counts as
        /// "not stored", so the insert is still tried.
        /// </summary>
        private bool TemplateExists(Guid templateGuid, int templateRevision) {
            var sql = @"SELECT guid FROM form_templates
                WHERE
                    guid = @guid AND
                    revision = @revision;";
            var parameters = new Dictionary<string, object> {
                {"guid", Conversion.GuidToString(templateGuid)},
                {"revision", templateRevision}
            };

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out var scalar)) {
                if (scalar != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Stops at the first failure of the template or instance write. After that, events are
        /// handled one at a time, and a failed event does not stop the later ones. Example: with
        /// three events where one is already stored, both new events are attempted. If the second
        /// one fails, the first stays saved and the method returns false. A later call retries only
        /// the failed event, because SaveEventExists skips the ones already stored.
        /// </summary>
        public bool SaveForm(Info.Form form) {
            if (!SaveTemplate(form))
                return false;

            if (!SaveFormInstance(form))
                return false;

            var success = true;

            foreach (var saveEvent in form.Data.SaveEvents) {
                // Duplicates are prevented only at event level. Fields and values get new guids on
                // every write, so they cannot be checked one by one.
                if (!SaveEventExists(saveEvent.Guid)) {
                    var commandInfos = new List<SqlCommandInfo>();

                    // save_event
                    commandInfos.Add(PrepareSaveSaveEventCommand(saveEvent, form.Data.Guid));

                    // fields
                    foreach (var field in saveEvent.Fields) {
                        // Receives the newly generated field guid, so that the value rows added
                        // next point to this field.
                        string fieldGuid;
                        commandInfos.Add(PrepareSaveFieldCommand(field, saveEvent.Guid, out fieldGuid));
                        foreach(var value in field.Values) {
                            commandInfos.Add(PrepareSaveFieldValueCommand(value, fieldGuid));
                        }
                    }

                    // The event row, its field rows and their value rows go to the adapter as one
                    // list. The event row is first, and each field comes before its values, so
                    // every row follows the row it refers to.
                    success &= _databaseAdapter.ExecuteTransaction(commandInfos);
                }
            }

            return success;
        }

        public bool SaveForm(string formFilePath) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The template revision stored here comes from form.Data.TemplateRevision, while
        /// SaveTemplate stores form.Template.Revision. LoadTemplate(string) finds the template by
        /// this pair, so the two must match for loading to work.
        /// </summary>
        public bool SaveFormInstance(Info.Form form) {
            if (FormInstanceExists(form.Data.Guid))
                return true;

            var sql = @"INSERT INTO form_instances (
                guid,
                template_guid,
                template_revision,
                date_added)
            VALUES (
                @guid,
                @template_guid,
                @template_revision,
                @date_added);";
            var parameters = new Dictionary<string, object> {
                {"guid", Conversion.GuidToString(form.Data.Guid)},
                {"template_guid", Conversion.GuidToString(form.Template.Guid)},
                {"template_revision", form.Data.TemplateRevision},
                {"date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now)}
            };

            return _databaseAdapter.ExecuteNonQuery(sql, parameters);
        }

        private bool FormInstanceExists(Guid formInstanceGuid) {
            var sql = @"SELECT guid FROM form_instances
                WHERE
                    guid = @guid";
            var parameters = new Dictionary<string, object> {
                {"guid", Conversion.GuidToString(formInstanceGuid)}
            };

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out var scalar)) {
                if (scalar != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the command but does not run it. SaveForm collects it into the transaction list.
        /// </summary>
        private SqlCommandInfo PrepareSaveSaveEventCommand(Info.SaveEvent saveEvent, Guid formGuid) {
            var commandInfo = new SqlCommandInfo {
                SqlText = @"INSERT INTO form_save_events (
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
                @date_added);",
                Parameters = {
                    {"guid", Conversion.GuidToString(saveEvent.Guid)},
                    {"form_guid", Conversion.GuidToString(formGuid)},
                    {"author", saveEvent.Author},
                    {"date_created", Conversion.LocalDateTimeToUtcString(saveEvent.Time)},
                    {"date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now)}
                }
            };

            return commandInfo;
        }

        private bool SaveEventExists(Guid saveEventGuid) {
            var sql = @"SELECT guid FROM form_save_events
                WHERE
                    guid = @guid;";
            var parameters = new Dictionary<string, object> {
                {"guid", Conversion.GuidToString(saveEventGuid)}
            };

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out var scalar)) {
                if (scalar != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The field row gets a fresh random guid on every call. It is returned through fieldGuid
        /// because no other value identifies the field.
        /// </summary>
        private SqlCommandInfo PrepareSaveFieldCommand(Info.Field field, Guid saveEventGuid, out string fieldGuid) {
            var commandInfo = new SqlCommandInfo {
                SqlText = @"INSERT INTO form_fields (
                guid,
                save_event_guid,
                name)
            VALUES (
                @guid,
                @save_event_guid,
                @name);"
            };
            fieldGuid = Conversion.GuidToString(Guid.NewGuid());
            commandInfo.Parameters.Add("guid", fieldGuid);
            commandInfo.Parameters.Add("save_event_guid", Conversion.GuidToString(saveEventGuid));
            commandInfo.Parameters.Add("name", field.Name);
            return commandInfo;
        }

        /// <summary>
        /// Each value becomes its own row with its own random guid, in the order of field.Values.
        /// </summary>
        private SqlCommandInfo PrepareSaveFieldValueCommand(string value, string fieldGuid) {
            var sql = @"INSERT INTO form_field_values (
                guid,
                field_guid,
                field_value)
            VALUES (
                @guid,
                @field_guid,
                @field_value);";
            var commandInfo = new SqlCommandInfo {
                SqlText = sql,
                Parameters = {
                    {"guid", Conversion.GuidToString(Guid.NewGuid())},
                    {"field_guid", fieldGuid},
                    {"field_value", value}
                }
            };
            return commandInfo;
        }

        /// <summary>
        /// Returns false with "" and 0 when the instance is not found or the query fails. Column
        /// keys are read in upper case, and only the first row is used.
        /// </summary>
        private bool GetTemplateGuidFromFormGuid(string formGuid, out string templateGuid, out int templateRevision) {
            templateGuid = "";
            templateRevision = 0;

            var sql = @"SELECT template_guid, template_revision FROM form_instances
                WHERE
                    guid = @guid;";
            var parameters = new Dictionary<string, object> {
                {"guid", formGuid}
            };

            if (_databaseAdapter.ExecuteReader(sql, parameters, out var rows)) {
                if (rows.Count > 0) {
                    templateGuid = rows[0]["TEMPLATE_GUID"] as string;
                    templateRevision = Convert.ToInt32(rows[0]["TEMPLATE_REVISION"]);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two lookups: the instance row gives the template guid and revision, and those select the
        /// template. Null means either lookup found nothing.
        /// </summary>
        public Info.Form LoadTemplate(string formGuid) {
            string templateGuid;
            int templateRevision;

            if (GetTemplateGuidFromFormGuid(formGuid, out templateGuid, out templateRevision))
                return LoadTemplate(templateGuid, templateRevision);
            else
                return null;
        }

        /// <summary>
        /// The form is first filled from the stored XML, root before template. The guid, revision,
        /// name and creation date are then overwritten from the table columns, so the columns take
        /// precedence over the XML.
        /// </summary>
        private Info.Form LoadTemplate(string templateGuid, int templateRevision) {
            var newForm = new Info.Form();

            var sql = @"SELECT * FROM form_templates
                WHERE
                    guid = @guid AND
                    revision = @revision;";

            var parameters = new Dictionary<string, object> {
                {"guid", templateGuid},
                {"revision", templateRevision}
            };
            List<Dictionary<string, object>> rows;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out rows)) {
                if (rows.Count > 0) {
                    var revision = Convert.ToInt32(rows[0]["REVISION"]);
                    var formName = rows[0]["FORM_NAME"] as string;
                    // The stored value was written as UTC. ToLocalTime treats a DateTime of
                    // unspecified kind as UTC, which turns it back into local time.
                    var dateCreated = Convert.ToDateTime(rows[0]["DATE_CREATED"]).ToLocalTime();
                    var reader = Info.Reader.FromString(rows[0]["XML"] as string);

                    newForm._xmlReader = reader;
                    newForm.ReadRootFromXml();
                    newForm.ReadTemplateFromXml();

                    // new Guid throws if templateGuid is not a valid guid string. This can happen
                    // only if a malformed value was stored in form_instances.
                    newForm.Template.Guid = new Guid(templateGuid);
                    newForm.Template.Revision = revision;
                    newForm.Template.FormName = formName;
                    newForm.Template.DateCreated = dateCreated;
                    return newForm;
                }
            }

            return null;
        }

        /// <summary>
        /// Does not check that the form exists. An unknown but well-formed guid gives data with an
        /// empty SaveEvents list, while a malformed or null string makes new Guid throw.
        /// </summary>
        public Info.Data LoadFormData(string formGuid) {
            var newFormData = new Info.Data();
            newFormData.Guid = new Guid(formGuid);
            newFormData.SaveEvents = LoadSaveEvents(formGuid);
            return newFormData;
        }

        public Info.Form LoadTemplate(int formId) {
            _logger.Error("Firebird database does not support getting form template by Id (implemented in MySQL only)");
            return null;
        }

        public Info.Data LoadFormData(int formId) {
            _logger.Error("Firebird database does not support getting form data by Id (implemented in MySQL only)");
            return null;
        }

        /// <summary>
        /// Returns the stored form guid string, or null when no event matches or the query fails.
        /// </summary>
        public string GetFormGuidFromSaveEventGuid(string saveEventGuid) {
            var sql = @"SELECT form_guid FROM form_save_events
                WHERE
                    guid = @guid;";
            var parameters = new Dictionary<string, object> {
                {"guid", saveEventGuid}
            };

            if (_databaseAdapter.ExecuteScalar(sql, parameters, out var scalar) && scalar != null)
                return Convert.ToString(scalar);

            return null;
        }

        public Task<List<Telbevo.FormInfo>> GetFormInfos(int maxFormAgeInSeconds) {
            return null;
        }

        public Task<string> DownloadFormFile(int formId) {
            return null;
        }

        /// <summary>
        /// No ORDER BY is used, so events come back in whatever order the database returns them.
        /// Each event then triggers one field query, and each field one value query. A failed query
        /// gives an empty list, which looks the same as a form with no events.
        /// </summary>
        private List<Info.SaveEvent> LoadSaveEvents(string formGuid) {
            var saveEvents = new List<Info.SaveEvent>();

            var sql = @"SELECT * FROM form_save_events
                WHERE
                    form_guid = @form_guid;";
            var parameters = new Dictionary<string, object> {
                {"form_guid", formGuid}
            };
            List<Dictionary<string, object>> rows;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out rows)) {
                foreach (var record in rows) {
                    var newEntry = new Info.SaveEvent();

                    var saveEventGuid = record["GUID"] as string;

                    newEntry.Guid = new Guid(saveEventGuid);
                    newEntry.Author = record["AUTHOR"] as string;
                    // Converted to local time in the same way as the template date, because it was
                    // stored as UTC.
                    newEntry.Time = Convert.ToDateTime(record["DATE_CREATED"]).ToLocalTime();

                    newEntry.Fields = LoadFields(saveEventGuid);

                    saveEvents.Add(newEntry);
                }
            }

            return saveEvents;
        }

        /// <summary>
        /// The field guid is only used to fetch that field's values. It is not kept on Info.Field,
        /// so a field loaded here cannot be matched to its row later.
        /// </summary>
        private List<Info.Field> LoadFields(string saveEventGuid) {
            var fields = new List<Info.Field>();

            var sql = @"SELECT * FROM form_fields
                WHERE
                    save_event_guid = @save_event_guid;";
            var parameters = new Dictionary<string, object> {
                {"save_event_guid", saveEventGuid}
            };
            List<Dictionary<string, object>> rows;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out rows)) {
                foreach (var record in rows) {
                    var newField = new Info.Field();

                    var fieldGuid = record["GUID"] as string;

                    newField.Name = record["NAME"] as string;
                    newField.Values = LoadFieldValues(fieldGuid);

                    fields.Add(newField);
                }
            }

            return fields;
        }

        /// <summary>
        /// A NULL field_value, whether it arrives as null or DBNull, becomes null through "as
        /// string" and is still added. Value order is whatever the database returns.
        /// </summary>
        private List<string> LoadFieldValues(string fieldGuid) {
            var values = new List<string>();

            var sql = @"SELECT * FROM form_field_values
                WHERE
                    field_guid = @field_guid;";
            var parameters = new Dictionary<string, object> {
                {"field_guid", fieldGuid}
            };
            List<Dictionary<string, object>> rows;

            if (_databaseAdapter.ExecuteReader(sql, parameters, out rows)) {
                foreach (var record in rows) {
                    var value = record["FIELD_VALUE"] as string;

                    values.Add(value);
                }
            }

            return values;
        }
    }
}
