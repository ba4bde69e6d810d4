/*
 * Connects to a MySQL server and makes sure the carepoint database, its tables, a stored procedure
 * and the stored schema version exist and are current. It then saves and reloads forms. Initialize
 * must run first, because it sets the adapter's connection string and brings _schemaVersion up to
 * date. Saving goes through the template, then the form instance, then each new save event with
 * its fields and values, and reuses rows already found by guid. Loading reverses that: a form id
 * leads to its template row and XML, and to save events whose fields are rebuilt from joined field
 * and value rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using NLog;

namespace Telranor.Forms
{
  class MySqlDatabaseManager : IDatabaseManager
  {
    /// <summary>
    /// Also hard-coded in the USE statements and table qualifiers of the stored procedure and
    /// upgrade SQL below, so a change here must be repeated there.
    /// </summary>
    private const string DATABASE_NAME = "carepoint";
    /// <summary>
    /// Holds -1 when no schema_version setting could be read, otherwise the last version read or
    /// successfully written. CreateTables, CreateStoredProcedures and UpdateDatabase branch on it,
    /// so it must be loaded before they run.
    /// </summary>
    private int _schemaVersion;
    /// <summary>
    /// Holds the connection string that every query in this class uses; CreateDatabase switches it
    /// for a while so that it leaves out the database name.
    /// </summary>
    private readonly MySqlAdapter _databaseAdapter = new MySqlAdapter();
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public MySqlDatabaseManager()
    {
    }

    /// <summary>
    /// Returns false when the server can't be reached or any step throws. Exceptions are logged and
    /// also shown in a modal message box, so this call can block until the user dismisses it.
    /// </summary>
    public bool Initialize(string databaseServerIp)
    {
      try
      {
        // Set connection string.
        _databaseAdapter.InitializeConnectionString(databaseServerIp, DATABASE_NAME);

        // Check if database manager can connect.
        if (!CanConnect())
        {
          // No exception is involved on this path, so nothing is logged or shown; the caller only
          // gets false.
          return false;
        }

        // Make sure database exists.
        var databaseExists = DoesDatabaseExist(DATABASE_NAME);
        if (!databaseExists)
        {
          CreateDatabase(DATABASE_NAME);
        }

        // Get schema version from db
        _schemaVersion = GetSchemaVersion();

        // Create tables
        CreateTables();

        // Create stored procedures
        CreateStoredProcedures();

        // Update database settings.
        UpdateDatabase();

        return true;
      }
      catch (Exception ex)
      {
        // The message puts the server address and the exception text on separate lines.
        var message = "Error opening database:\r\n" + databaseServerIp + "\r\n(" + ex.Message + ")";
        _logger.Log(LogLevel.Error, message);
        MessageBox.Show(message);
      }

      return false;
    }

    #region IDatabaseManagerImplementation
    public bool CanConnect()
    {
      return _databaseAdapter.CanConnect();
    }

    /// <summary>
    /// -1 means no usable schema_version value was found, as on a database whose settings were
    /// never written. That value makes CreateTables run and makes UpdateDatabase insert version 0.
    /// </summary>
    int GetSchemaVersion()
    {
      string settingValue;
      if (GetSetting("schema_version", out settingValue) && !string.IsNullOrEmpty(settingValue))
      {
        return Conversion.StringToInt(settingValue, 0);
      }

      return -1;
    }

    /// <summary>
    /// Inserts a new schema_version row and is used only for the first version, since
    /// SetSchemaVersion's UPDATE changes only a row that already exists. The cached version changes
    /// only on success.
    /// </summary>
    bool AddSchemaVersion(int version)
    {
      if (AddSetting("schema_version", version))
      {
        _schemaVersion = version;
        _logger.Info(string.Format("Adding database schema version: {0}", version));
        return true;
      }

      return false;
    }

    /// <summary>
    /// The cached _schemaVersion follows only if the adapter reports success, so a failed write
    /// leaves UpdateDatabase's later version checks unmet.
    /// </summary>
    bool SetSchemaVersion(int version)
    {
      if (SetSetting("schema_version", version))
      {
        _schemaVersion = version;
        _logger.Info(string.Format("Database schema version set to: {0}", version));
        return true;
      }

      return false;
    }

    /// <summary>
    /// settingValue is "" whenever false is returned. A missing row gives a null scalar and counts
    /// as a failure, which is logged at error level even on a fresh database where it is expected.
    /// </summary>
    bool GetSetting(string settingName, out string settingValue)
    {
      settingValue = "";

      var sqlText = @"SELECT setting_value FROM form_settings
                WHERE
                    setting_name = @setting_name;";

      var parameters = new Dictionary<string, object>();
      parameters.Add("setting_name", settingName);

      object value;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out value) && value != null)
      {
        settingValue = Convert.ToString(value);
        _logger.Log(LogLevel.Info, "Success getting " + settingName + " (" + settingValue + ")");
        return true;
      }

      _logger.Log(LogLevel.Error, "Error getting " + settingName);
      return false;
    }

    /// <summary>
    /// The int overloads here and for AddSetting store the value as its decimal string, since
    /// setting_value is a VARCHAR column.
    /// </summary>
    bool SetSetting(string settingName, int settingValue)
    {
      return SetSetting(settingName, settingValue.ToString());
    }

    bool SetSetting(string settingName, string settingValue)
    {
      var sqlText = @"UPDATE form_settings
            SET
                setting_value = @setting_value
            WHERE
                setting_name = @setting_name;";

      var parameters = new Dictionary<string, object>();
      parameters.Add("setting_name", settingName);
      parameters.Add("setting_value", settingValue);

      if (_databaseAdapter.ExecuteNonQuery(sqlText, parameters))
      {
        _logger.Log(LogLevel.Info, "Success setting " + settingName + " to " + settingValue);
        return true;
      }

      _logger.Log(LogLevel.Error, "Error setting " + settingName + " to " + settingValue);
      return false;
    }

    bool AddSetting(string settingName, int settingValue)
    {
      return AddSetting(settingName, settingValue.ToString());
    }

    /// <summary>
    /// Call this only for a name not yet present: setting_name has no unique constraint, so a
    /// repeated call would add a second row.
    /// </summary>
    bool AddSetting(string settingName, string settingValue)
    {
      var sqlText = @"INSERT INTO form_settings (
                setting_name,
                setting_value)
            VALUES (
                @setting_name,
                @setting_value);";

      var parameters = new Dictionary<string, object>();
      parameters.Add("setting_name", settingName);
      parameters.Add("setting_value", settingValue);

      if (_databaseAdapter.ExecuteNonQuery(sqlText, parameters))
      {
        _logger.Log(LogLevel.Info, "Success adding setting: " + settingName + " (" + settingValue + ")");
        return true;
      }

      _logger.Log(LogLevel.Error, "Error adding setting: " + settingName + " to " + settingValue);
      return false;
    }

    /// <summary>
    /// Any returned row means the schema exists. A failed query returns false just as an absent
    /// database does, which leads Initialize to run CREATE DATABASE IF NOT EXISTS.
    /// </summary>
    bool DoesDatabaseExist(string databaseName)
    {
      var sqlText = "select SCHEMA_NAME from INFORMATION_SCHEMA.SCHEMATA where SCHEMA_NAME = @schema_name";
      var parameters = new Dictionary<string, object>();
      parameters.Add("schema_name", databaseName);

      List<Dictionary<string, object>> result;
      if (_databaseAdapter.ExecuteReader(sqlText, parameters, out result))
      {
        if (result.Count > 0)
        {
          _logger.Info("'" + databaseName + "' database exists");
          return true;
        }
      }

      _logger.Error("'" + databaseName + "' database does not exist!");
      return false;
    }

    /// <summary>
    /// The name is concatenated into the SQL because a MySQL identifier can't be bound as a
    /// parameter. IF NOT EXISTS makes the statement do nothing when the database is already there.
    /// </summary>
    bool CreateDatabase(string databaseName)
    {
      var success = false;

      // Set connection string to connect to any (existing) database.
      _databaseAdapter.SetDatabaseInConnectionString(false);

      var sqlText = "CREATE DATABASE IF NOT EXISTS " + databaseName + ";";
      if (_databaseAdapter.ExecuteNonQuery(sqlText, null))
      {
        _logger.Info("Ensured '" + databaseName + "' database exists");
        success = true;
      }
      else
      {
        _logger.Error("Error creating '" + databaseName + "' database");
      }

      // Reset connection string to connect to our database.
      _databaseAdapter.SetDatabaseInConnectionString(true);

      // Both the success and the failure branch reach here with the database name restored to the
      // connection string, so later queries target it again.
      return success;
    }

    /// <summary>
    /// Runs only when the version is 0 or below; later versions are reached through UpdateDatabase,
    /// not by changing these statements. The result of each CREATE is ignored. Tables are created
    /// parent first because each foreign key references one made earlier: form_templates, then
    /// form_instances, form_save_events, form_fields and form_field_values.
    /// </summary>
    void CreateTables()
    {
      if (_schemaVersion <= 0)
      {
        // form_settings comes first because schema_version is stored there.
        _databaseAdapter.ExecuteNonQuery(@"CREATE TABLE form_settings
(
	id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	setting_name VARCHAR(128) NOT NULL,
	setting_value VARCHAR(255)
);", null);

        // Timestamps start as TIMESTAMP and become DATETIME only in UpdateDatabaseFrom2To3.
        // form_instances gets key_values only in UpdateDatabaseFrom3To4. A fresh database
        // therefore still needs UpdateDatabase before it matches what SaveFormInstance inserts.
        _databaseAdapter.ExecuteNonQuery(@"CREATE TABLE form_templates
(
	id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	guid CHAR(38) NOT NULL,
	revision INTEGER NOT NULL,
	form_name VARCHAR(255) NOT NULL,
	date_created TIMESTAMP NOT NULL,
	date_added TIMESTAMP NOT NULL,
	xml LONGTEXT
);", null);

        _databaseAdapter.ExecuteNonQuery(@"CREATE TABLE form_instances
(
	id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	guid CHAR(38) NOT NULL,
	template_id INT NOT NULL,
	date_added TIMESTAMP NOT NULL,

	FOREIGN KEY (template_id)
	REFERENCES form_templates(id)
	ON DELETE NO ACTION
	ON UPDATE NO ACTION
);", null);

        _databaseAdapter.ExecuteNonQuery(@"CREATE TABLE form_save_events
(
	id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	guid CHAR(38) NOT NULL,
	form_id INT NOT NULL,
	author VARCHAR(255) NOT NULL,
	date_created TIMESTAMP NOT NULL,
	date_added TIMESTAMP NOT NULL,

	FOREIGN KEY (form_id)
	REFERENCES form_instances(id)
	ON DELETE NO ACTION
	ON UPDATE NO ACTION

);", null);

        _databaseAdapter.ExecuteNonQuery(@"CREATE TABLE form_fields
(
	id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	save_event_id INT NOT NULL,
	name VARCHAR(255) NOT NULL,

	FOREIGN KEY (save_event_id)
	REFERENCES form_save_events(id)
	ON DELETE NO ACTION
	ON UPDATE NO ACTION
);", null);

        _databaseAdapter.ExecuteNonQuery(@"CREATE TABLE form_field_values
(
	id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	field_id INT NOT NULL,
	field_value VARCHAR(1024),

	FOREIGN KEY (field_id)
	REFERENCES form_fields(id)
	ON DELETE NO ACTION
	ON UPDATE NO ACTION
);", null);
      }
    }

    /// <summary>
    /// Defines get_form_date_range, which returns the earliest and latest date_created among save
    /// events. The DROP lets the batch run again. Version 3 recreates the procedure with DATETIME
    /// outputs.
    /// </summary>
    void CreateStoredProcedures()
    {
      if (_schemaVersion <= 0)
      {
        _databaseAdapter.ExecuteNonQuery(@"USE carepoint;
DROP PROCEDURE IF EXISTS get_form_date_range;
                    
CREATE PROCEDURE get_form_date_range(OUT min_timestamp TIMESTAMP, OUT max_timestamp TIMESTAMP)
BEGIN
    SELECT MIN(date_created) INTO min_timestamp FROM form_save_events;
    SELECT MAX(date_created) INTO max_timestamp FROM form_save_events;
END;", null);
      }
    }

    /// <summary>
    /// Each step is a plain if, not else-if, so one call climbs as far as it can. For a new
    /// database the trace is -1, then AddSchemaVersion(0), then 1, 2, 3 after the 2-to-3 SQL, and 4
    /// after the 3-to-4 SQL. A database already at 2 runs only the last two steps. If a step's SQL
    /// or version write fails, _schemaVersion stays where it is, the later steps are skipped, and
    /// the next Initialize starts again from that version.
    /// </summary>
    void UpdateDatabase()
    {
      if (_schemaVersion == -1)
      {
        // Database schema version 0 is when the schema_version was added
        AddSchemaVersion(0);
      }

      if (_schemaVersion == 0)
      {
        // Nothing here yet - real schema definitions happen on revision 1
        SetSchemaVersion(1);
      }

      // Version 2 carries no schema change here; only the number moves.
      if (_schemaVersion == 1)
      {
        SetSchemaVersion(2);
      }

      if (_schemaVersion == 2)
      {
        if (UpdateDatabaseFrom2To3())
        {
          SetSchemaVersion(3);
        }
        else
        {
          _logger.Error("Error updating database schema to version 3!");
        }
      }

      if (_schemaVersion == 3)
      {
        if (UpdateDatabaseFrom3To4())
        {
          SetSchemaVersion(4);
        }
        else
        {
          _logger.Error("Error updating database schema to version 4!");
        }
      }
    }

    /// <summary>
    /// Sent as one multi-statement batch, and the adapter returns a single bool for it. The version
    /// advances only when the whole batch is reported as successful. The procedure is recreated so
    /// that its OUT types match the converted columns.
    /// </summary>
    bool UpdateDatabaseFrom2To3()
    {
      // We need to move all datetime fields to the datatype that actually supports times

      var sqlText = @"USE carepoint;
ALTER TABLE `carepoint`.`form_templates` 
CHANGE COLUMN `date_created` `date_created` DATETIME NOT NULL;

ALTER TABLE `carepoint`.`form_templates` 
CHANGE COLUMN `date_added` `date_added` DATETIME NOT NULL;

ALTER TABLE `carepoint`.`form_instances` 
CHANGE COLUMN `date_added` `date_added` DATETIME NOT NULL;

ALTER TABLE `carepoint`.`form_save_events` 
CHANGE COLUMN `date_created` `date_created` DATETIME NOT NULL;

ALTER TABLE `carepoint`.`form_save_events` 
CHANGE COLUMN `date_added` `date_added` DATETIME NOT NULL;

DROP procedure IF EXISTS `get_form_date_range`;

CREATE DEFINER=`SYSDBA`@`%` PROCEDURE `get_form_date_range`(OUT min_timestamp DATETIME, OUT max_timestamp DATETIME)
BEGIN
    SELECT MIN(date_created) INTO min_timestamp FROM form_save_events;
    SELECT MAX(date_created) INTO max_timestamp FROM form_save_events;
END
";
      // Use ExecuteNonQuery because this query does not return a reader
      return _databaseAdapter.ExecuteNonQuery(sqlText, null);
    }

    /// <summary>
    /// Adds a nullable key_values column after template_id. SaveFormInstance writes it and
    /// GetFormKeyValuesFromFormId reads it, so both depend on version 4.
    /// </summary>
    bool UpdateDatabaseFrom3To4()
    {
      // Add key_values to form_instances
      var sqlText = @"USE carepoint;
                ALTER TABLE `form_instances`
                ADD COLUMN `key_values` TEXT NULL AFTER `template_id`;";
      return _databaseAdapter.ExecuteNonQuery(sqlText, null);
    }

    /// <summary>
    /// A template is identified by guid plus revision. When that pair is already stored, only
    /// form.Template.Id is filled in. Otherwise the form's root and template are serialized and
    /// inserted. Returns true only when a positive id results, which SaveFormInstance then uses as
    /// template_id.
    /// </summary>
    public bool SaveTemplate(Telranor.Forms.Info.Form form)
    {
      form.Template.Id = GetTemplateId(form.Template.Guid, form.Template.Revision);

      // If template exists - return true.
      // We don't save template again.
      if (form.Template.Id > 0)
      {
        return true;
      }

      // Write to xml file.
      var xmlWriter = new Telranor.Forms.Info.Writer();
      // The writer is assigned before the two Save calls, and its text is read afterwards for the
      // xml column.
      form._xmlWriter = xmlWriter;
      form.SaveRootToXml();
      form.SaveTemplateToXml();

      var sqlText = @"INSERT INTO form_templates (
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

      // Dates go through LocalDateTimeToUtcString on save and are turned back with ToLocalTime on
      // load. date_added is always the time of this save.
      var parameters = new Dictionary<string, object>
            {
                {"guid", Conversion.GuidToString(form.Template.Guid)},
                {"revision", form.Template.Revision},
                {"form_name", form.Template.FormName},
                {"date_created", Conversion.LocalDateTimeToUtcString(form.Template.DateCreated)},
                {"date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now)},
                {"xml", xmlWriter.GetString()}
            };

      if (_databaseAdapter.ExecuteNonQuery(sqlText, parameters))
      {
        form.Template.Id = GetLastInsertId();
        return form.Template.Id > 0;
      }
      return false;
    }

    /// <summary>
    /// Returns 0 when the query fails or yields nothing; callers treat only a positive id as a
    /// successful insert. LAST_INSERT_ID reports the id from the connection it runs on, so this
    /// must run on the same connection as the preceding INSERT.
    /// </summary>
    int GetLastInsertId()
    {
      string sqlText = "SELECT LAST_INSERT_ID();";

      object result;
      if (_databaseAdapter.ExecuteScalar(sqlText, null, out result) && result != null)
      {
        return Convert.ToInt32(result);
      }

      return 0;
    }

    /// <summary>
    /// 0 means no such template, because the AUTO_INCREMENT ids start above 0. SaveTemplate reads 0
    /// as "insert it".
    /// </summary>
    int GetTemplateId(Guid templateGuid, int templateRevision)
    {
      var sqlText = @"SELECT id FROM form_templates
                WHERE
                    guid = @guid AND
                    revision = @revision;";

      var parameters = new Dictionary<string, object>();
      parameters.Add("guid", Conversion.GuidToString(templateGuid));
      parameters.Add("revision", templateRevision);

      // We don't want to insert a template if it already exists.
      object result;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out result) && result != null)
      {
        return Convert.ToInt32(result);
      }

      return 0;
    }

    /// <summary>
    /// The order matters: the template id feeds form_instances.template_id, and the instance id
    /// feeds each save event's form_id. Save events already stored, matched by guid, are skipped,
    /// so saving the same form again only adds new events. Each new event goes in its own
    /// transaction. A failed transaction clears success, but the loop still tries the remaining
    /// events.
    /// </summary>
    public bool SaveForm(Telranor.Forms.Info.Form form)
    {
      // Save form template.
      if (!SaveTemplate(form))
      {
        // Error saving template
        return false;
      }

      // Save form instance.
      if (!SaveFormInstance(form))
      {
        return false;
      }

      var success = true;
      // Save form save events (fields, field-values).
      foreach (var saveEvent in form.Data.SaveEvents)
      {
        if (!SaveEventExists(saveEvent.Guid))
        {
          // Commands are queued in dependency order. For example, an event with field A holding x
          // and y and field B holding z yields event, A, x, y, B, z. Each field insert resets
          // @field_id, so x and y attach to A and z attaches to B.
          var commandInfos = new List<SqlCommandInfo>();

          commandInfos.Add(PrepareSaveSaveEventCommand(saveEvent, form.Data.Id));
          foreach (var field in saveEvent.Fields)
          {
            commandInfos.Add(PrepareSaveFieldCommand(field));
            foreach (var val in field.Values)
            {
              commandInfos.Add(PrepareSaveFieldValueCommand(val));
            }
          }

          // Execute transaction
          success &= _databaseAdapter.ExecuteTransaction(commandInfos);
        }
      }

      return success;
    }

    public bool SaveForm(string formFilePath)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The instance is looked up by guid alone. An existing instance keeps its stored template_id
    /// and key_values, and only its id is copied into form.Data.Id. Requires form.Template.Id to be
    /// set already, as SaveTemplate does.
    /// </summary>
    public bool SaveFormInstance(Telranor.Forms.Info.Form form)
    {
      form.Data.Id = GetFormIdFromGuid(Conversion.GuidToString(form.Data.Guid));
      if (form.Data.Id > 0)
      {
        // Form alrady exists.
        return true;
      }

      var sqlText = @"INSERT INTO form_instances (
                guid,
                template_id,
                key_values,
                date_added)
            VALUES (
                @guid,
                @template_id,
                @key_values,
                @date_added);";

      var parameters = new Dictionary<string, object>();
      parameters.Add("guid", Conversion.GuidToString(form.Data.Guid));
      parameters.Add("template_id", form.Template.Id);
      parameters.Add("key_values", form.Data.KeyValueString);
      parameters.Add("date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now));

      if (_databaseAdapter.ExecuteNonQuery(sqlText, parameters))
      {
        form.Data.Id = GetLastInsertId();
        return form.Data.Id > 0;
      }

      return false;
    }

    /// <summary>
    /// Returns 0 for an unknown guid, or when the query fails.
    /// </summary>
    int GetFormIdFromGuid(string formGuid)
    {
      var sqlText = @"SELECT id FROM form_instances
                WHERE
                    guid = @guid";

      var parameters = new Dictionary<string, object>();
      parameters.Add("guid", formGuid);

      object result;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out result) && result != null)
      {
        return Convert.ToInt32(result);
      }

      return 0;
    }

    /// <summary>
    /// Any non-null scalar counts as a match.
    /// </summary>
    bool SaveEventExists(Guid saveEventGuid)
    {
      var sqlText = @"SELECT guid FROM form_save_events
                WHERE
                    guid = @guid;";

      var parameters = new Dictionary<string, object>();
      parameters.Add("guid", Conversion.GuidToString(saveEventGuid));

      // Don't save this save-event if it already exists.
      object result;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out result) && result != null)
      {
        return true;
      }

      return false;
    }

    SqlCommandInfo PrepareSaveSaveEventCommand(Telranor.Forms.Info.SaveEvent saveEvent, int formId)
    {
      var sqlText = @"INSERT INTO form_save_events (
                guid,
                form_id,
                author,
                date_created,
                date_added)
            VALUES (
                @guid,
                @form_id,
                @author,
                @date_created,
                @date_added);
            SET @save_event_id = LAST_INSERT_ID();";

      var sqlCommandInfo = new SqlCommandInfo
      {
        SqlText = sqlText,
        Parameters =
                {
                    {"guid", Conversion.GuidToString(saveEvent.Guid)},
                    {"form_id", formId},
                    {"author", saveEvent.Author},
                    {"date_created", Conversion.LocalDateTimeToUtcString(saveEvent.Time)},
                    {"date_added", Conversion.LocalDateTimeToUtcString(DateTime.Now)}
                }
      };

      return sqlCommandInfo;
    }

    SqlCommandInfo PrepareSaveFieldCommand(Telranor.Forms.Info.Field field)
    {
      var sqlText = @"INSERT INTO form_fields (
                save_event_id,
                name)
            VALUES (
                @save_event_id,
                @name);
            SET @field_id = LAST_INSERT_ID();";

      var sqlCommandInfo = new SqlCommandInfo
      {
        SqlText = sqlText,
        Parameters =
                {
                    {"name", field.Name}
                }
      };

      return sqlCommandInfo;
    }

    SqlCommandInfo PrepareSaveFieldValueCommand(string value)
    {
      var sqlText = @"INSERT INTO form_field_values (
                field_id,
                field_value)
            VALUES (
                @field_id,
                @field_value);";

      var sqlCommandInfo = new SqlCommandInfo
      {
        SqlText = sqlText
      };

      // Remove all unicode characters from field values.
      if (value != null)
      {
        // Encoding.ASCII replaces every character above 127 with '?', so "café" is stored as
        // "caf?". Loading can't restore the original characters.
        value = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(value));
      }

      sqlCommandInfo.Parameters.Add("field_value", value);

      return sqlCommandInfo;
    }

    /// <summary>
    /// Gives false and 0 when no instance has that id or the query fails.
    /// </summary>
    bool GetTemplateIdFromFormId(int formId, out int templateId)
    {
      templateId = 0;

      var sqlText = @"SELECT template_id FROM form_instances
                WHERE
                    id = @formId";

      var parameters = new Dictionary<string, object> {{"formId", formId}};

      object result;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out result) && result != null)
      {
        templateId = Convert.ToInt32(result);
        return true;
      }

      return false;
    }

    /// <summary>
    /// An unknown guid gives form id 0, for which no instance row is found, so null is returned.
    /// </summary>
    public Telranor.Forms.Info.Form LoadTemplate(string formGuid)
    {
      var formId = GetFormIdFromGuid(formGuid);
      return LoadTemplate(formId);
    }

    public Telranor.Forms.Info.Form LoadTemplate(int formId)
    {
      int templateId;
      if (GetTemplateIdFromFormId(formId, out templateId))
      {
        return LoadTemplateByTemplateId(templateId);
      }

      return null;
    }

    /// <summary>
    /// Like the overloads above, this returns null when no template row matches or the query
    /// fails. The reader is assigned before the two Read calls. The column values are set
    /// afterwards, so they take precedence over anything the XML sets for id, guid, revision, name
    /// and creation date.
    /// </summary>
    Telranor.Forms.Info.Form LoadTemplateByTemplateId(int templateId)
    {
      var form = new Telranor.Forms.Info.Form();

      string sqlText = @"SELECT * FROM form_templates
                WHERE 
                    id = @templateId";

      var parameters = new Dictionary<string, object> {{"templateId", templateId}};

      List<Dictionary<string, object>> result;
      if (_databaseAdapter.ExecuteReader(sqlText, parameters, out result) && result.Count > 0)
      {
        string formTemplateGuid = result[0]["guid"] as string;
        int revision = Convert.ToInt32(result[0]["revision"]);
        string formName = result[0]["form_name"] as string;
        // ToLocalTime treats a value whose Kind isn't Local as UTC, which matches the conversion
        // applied on save.
        var dateCreated = Convert.ToDateTime(result[0]["date_created"]).ToLocalTime();
        var xmlReader = Telranor.Forms.Info.Reader.FromString(result[0]["xml"] as string);

        form._xmlReader = xmlReader;

        form.ReadRootFromXml();
        form.ReadTemplateFromXml();

        form.Template.Id = templateId;
        form.Template.Guid = new Guid(formTemplateGuid);
        form.Template.Revision = revision;
        form.Template.FormName = formName;
        form.Template.DateCreated = dateCreated;
        return form;
      }

      return null;
    }

    public Telranor.Forms.Info.Data LoadFormData(string formGuid)
    {
      var formId = GetFormIdFromGuid(formGuid);
      return LoadFormData(formId);
    }

    /// <summary>
    /// Runs three independent queries without checking that the id exists. An unknown id yields
    /// Guid.Empty, null key values and an empty save-event list. Data.Id is not set here.
    /// </summary>
    public Telranor.Forms.Info.Data LoadFormData(int formId)
    {
      Telranor.Forms.Info.Data formData = new Telranor.Forms.Info.Data();
      formData.Guid = GetFormGuidFromFormId(formId);
      formData.KeyValueString = GetFormKeyValuesFromFormId(formId);
      formData.SaveEvents = LoadSaveEvents(formId);

      return formData;
    }

    /// <summary>
    /// Returns null when no form holds that save event, or when the query fails.
    /// </summary>
    public string GetFormGuidFromSaveEventGuid(string saveEventGuid)
    {
      var sqlText = @"SELECT form_instances.guid FROM form_instances, form_save_events
                WHERE
                    form_save_events.form_id = form_instances.id AND form_save_events.guid = @guid;";

      var parameters = new Dictionary<string, object> {{"guid", saveEventGuid}};

      object result;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out result) && result != null)
      {
        return Convert.ToString(result);
      }

      return null;
    }

    public Task<List<Telbevo.FormInfo>> GetFormInfos(int maxFormAgeInSeconds)
    {
      return null;
    }

    public Task<string> DownloadFormFile(int formId)
    {
      return null;
    }

    /// <summary>
    /// Returns Guid.Empty when the row is missing or the column is empty.
    /// </summary>
    Guid GetFormGuidFromFormId(int formId)
    {
      var sqlText = @"SELECT guid FROM form_instances
                WHERE
                    id = @id;";

      var parameters = new Dictionary<string, object>
            {
                { "id", formId }
            };

      object result;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out result) && result != null)
      {
        var formGuid = Convert.ToString(result);
        if (!string.IsNullOrEmpty(formGuid))
        {
          return new Guid(formGuid);
        }
      }

      return Guid.Empty;
    }

    /// <summary>
    /// Returns null when there is no row, or when the column is NULL, as for instances created
    /// before version 4 added it.
    /// </summary>
    string GetFormKeyValuesFromFormId(int formId)
    {
      string sqlText = @"SELECT key_values FROM form_instances
                WHERE
                    id = @id;";

      var parameters = new Dictionary<string, object>
            {
                { "id", formId }
            };

      object result;
      string keyValues = null;
      if (_databaseAdapter.ExecuteScalar(sqlText, parameters, out result) && result != null)
      {
        keyValues = Convert.ToString(result);
      }

      return keyValues;
    }

    /// <summary>
    /// Issues one LoadFields query per event. A failed query yields an empty list rather than null.
    /// </summary>
    List<Telranor.Forms.Info.SaveEvent> LoadSaveEvents(int formId)
    {
      List<Telranor.Forms.Info.SaveEvent> retVal = new List<Telranor.Forms.Info.SaveEvent>();

      string sqlText = @"SELECT * FROM form_save_events
                WHERE
                    form_id = @form_id;";

      var parameters = new Dictionary<string, object>();
      parameters.Add("form_id", formId);

      List<Dictionary<string, object>> result;
      if (_databaseAdapter.ExecuteReader(sqlText, parameters, out result))
      {
        foreach (var saveEventRow in result)
        {
          Telranor.Forms.Info.SaveEvent newSaveEvent = new Telranor.Forms.Info.SaveEvent();

          int saveEventId = Convert.ToInt32(saveEventRow["id"]);
          string saveEventGuid = saveEventRow["guid"] as string;
          newSaveEvent.Guid = new Guid(saveEventGuid);
          newSaveEvent.Author = saveEventRow["author"] as string;
          newSaveEvent.Time = Convert.ToDateTime(saveEventRow["date_created"]).ToLocalTime();

          newSaveEvent.Fields = LoadFields(saveEventId);

          retVal.Add(newSaveEvent);
        }
      }

      return retVal;
    }

    /// <summary>
    /// The join returns one row per value, so rows are grouped by field id. For example, rows (5,
    /// A, x), (5, A, y) and (7, B, z) give field A with [x, y] and field B with [z]. A field with
    /// no value rows doesn't appear.
    /// </summary>
    List<Telranor.Forms.Info.Field> LoadFields(int saveEventId)
    {
      List<Telranor.Forms.Info.Field> retVal = new List<Telranor.Forms.Info.Field>();

      string sqlText = @"SELECT form_fields.id, form_fields.name, form_field_values.field_value FROM form_fields, form_field_values 
WHERE form_field_values.field_id = form_fields.id AND form_fields.save_event_id = @save_event_id;";

      Dictionary<string, object> parameters = new Dictionary<string, object>();
      parameters.Add("save_event_id", saveEventId);

      List<Dictionary<string, object>> result;
      if (_databaseAdapter.ExecuteReader(sqlText, parameters, out result))
      {
        foreach (var fieldRow in result)
        {
          int fieldId = Convert.ToInt32(fieldRow["id"]);
          string fieldValue = fieldRow["field_value"] as string;

          var currentField = retVal.FirstOrDefault(f => f.Id == fieldId);
          if (currentField == null)
          {
            currentField = new Telranor.Forms.Info.Field();
            currentField.Id = fieldId;
            currentField.Name = fieldRow["name"] as string;
            currentField.Values = new List<string>();
            retVal.Add(currentField);
          }
          currentField.Values.Add(fieldValue);
        }
      }

      return retVal;
    }

    #endregion
  }
}
