/*
 * The main window's way to the form: moves a form between the FormControl and its files, the database
 * and the HL7 export. The template is kept as it was loaded (the viewer does not change it); saving
 * refreshes the data from the FormControl and adds a save event when asked and the form changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using NLog;
using Telranor.Forms.Telbevo;

namespace Telranor.Forms.Info
{
    /// <summary>
    /// Receives the result of ApplyToControl for a form loaded in the background.
    /// </summary>
    public delegate void FinishedLoadingDatabaseHandler(bool success);

    internal class Manager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string FORM_DATA_EXTENSION = ".gdf";
        private const string OPEN_FILE_FILTER = "Forms (*.gdf;*.gdt)|*.gdf;*.gdt|All Files (*.*)|*.*";
        private const string SAVE_FILE_FILTER = "Forms (*.gdf)|*.gdf";

        /// <summary>
        /// Raised by FormIsDirty whenever this manager sets the dirty state, for example after a
        /// load or a save.
        /// </summary>
        public event IsDirtyHandler OnFormIsDirty;
        public event FinishedLoadingDatabaseHandler FinishedLoadingDatabase;

        /// <summary>
        /// Can be null. SaveTemplateToDatabase, SaveFormToDatabase and UploadCacheFilesToDatabase
        /// check for that; in ReadFromDatabase a null value throws inside the try and the load
        /// returns null.
        /// </summary>
        public IDatabaseManager _database;
        /// <summary>
        /// Null until a form is loaded and again after CloseFile. ReadDataFromControl dereferences
        /// it, so the save and export methods need a loaded form.
        /// </summary>
        public Form _formInfo;
        /// <summary>
        /// Cleared by ApplyToControl, then set again by OpenFile for a .gdf and by each successful
        /// SaveFileTo.
        /// </summary>
        public string _savePath;

        private readonly FormControl _form;
        private bool _isDirty;

        public Manager(FormControl form, IDatabaseManager database)
        {
            _form = form;
            _database = database;
            // Keeps _isDirty in step with edits made in the FormControl, so saving knows whether a
            // new save event is due.
            _form.OnFormIsDirty += isDirty => _isDirty = isDirty;
        }

        public string GetNameOfFileToOpen()
        {
            var dialog = new OpenFileDialog { Filter = OPEN_FILE_FILTER };
            // ShowDialog returns a nullable bool, so a cancelled dialog (false) and a null result
            // both give a null path.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// A .gdf is saved back to where it was opened from; a template (.gdt) is not.
        /// </summary>
        public bool OpenFile(string path)
        {
            // ApplyToControl clears _savePath during the load, so the path has to be set after the
            // load succeeds.
            if (!LoadFormFromXml(path, false))
            {
                return false;
            }

            // The extension is compared ignoring case, so "a.GDF" also becomes the save path.
            if (string.Equals(Path.GetExtension(path), FORM_DATA_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                _savePath = path;
            }
            return true;
        }

        public bool LoadFormFromXml(string path, bool removeFixedCtrlsOnLoad)
        {
            try
            {
                // Malformed or unreadable XML throws inside ReadFile; the catch logs it and
                // returns false.
                return ApplyToControl(ReadFile(path));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening form file " + path);
                return false;
            }
        }

        public void SaveTemplateToDatabase()
        {
            // Does nothing when there is no database. It sends the template as it was loaded,
            // because the viewer does not change it.
            _database?.SaveTemplate(_formInfo);
        }

        /// <summary>
        /// Saves to savePath when given, else to the path the form was opened from or last saved to, else to
        /// a new file in the temp folder when not prompting, else to the path the user picks.
        /// </summary>
        public bool SaveFile(string formName, bool doNotPromptForSavePath, bool createNewSaveEvent, string savePath)
        {
            string path = savePath;
            if (string.IsNullOrEmpty(path))
            {
                path = _savePath;
            }
            if (string.IsNullOrEmpty(path))
            {
                if (doNotPromptForSavePath)
                {
                    // Example: with no savePath, no stored path and no prompting,
                    // Paths.GetUniqueGuidPath fills path from a "form.gdf" name in the temp
                    // folder.
                    Paths.GetUniqueGuidPath(Path.Combine(Paths.GetTempDirectory(), "form" + FORM_DATA_EXTENSION), out path);
                }
                else
                {
                    path = GetNameOfFileToSave(formName);
                }
            }

            // A cancelled dialog gives an empty path and a false result, and nothing is written.
            return !string.IsNullOrEmpty(path) && SaveFileTo(path, createNewSaveEvent);
        }

        public bool SaveFileAs(string formName)
        {
            string path = GetNameOfFileToSave(formName);
            // Always asks for a new save event. One is still added only when the form is dirty or
            // has no save events yet.
            return !string.IsNullOrEmpty(path) && SaveFileTo(path, true);
        }

        /// <summary>
        /// When there is no database or it fails, the form goes to the cache folder, and
        /// UploadCacheFilesToDatabase sends it on a later start.
        /// </summary>
        public bool SaveFormToDatabase(bool createNewSaveEvent, out bool savedToCache)
        {
            savedToCache = false;
            // Copies the values on screen into _formInfo before anything is stored, so the
            // database copy and the cache copy hold the same data.
            ReadDataFromControl(createNewSaveEvent);

            if (_database == null || !SaveToDatabase(_formInfo, null))
            {
                // The cache file is named by the data Guid, so caching the same form again
                // overwrites its earlier cache file.
                if (!WriteFile(_formInfo, Path.Combine(Paths.GetCacheDirectory(), GetFileName(_formInfo))))
                {
                    return false;
                }
                savedToCache = true;
            }

            FormIsDirty(false);
            return true;
        }

        public void UploadCacheFilesToDatabase()
        {
            // Checks the connection first, so the cached files stay in place when the database
            // cannot be reached.
            if (_database == null || !_database.CanConnect())
            {
                return;
            }

            foreach (string path in Directory.GetFiles(Paths.GetCacheDirectory(), "*" + FORM_DATA_EXTENSION))
            {
                try
                {
                    // Passing the cached path lets TelbevoDatabaseManager take this file directly.
                    // The file is deleted only after the upload succeeds, and a file that cannot
                    // be deleted is sent again on the next call.
                    if (SaveToDatabase(ReadFile(path), path))
                    {
                        Files.TryDeleteFile(path);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and the loop goes on to the remaining files.
                    _logger.Error(ex, "Error uploading cached form " + path);
                }
            }
        }

        /// <summary>
        /// Reads the form in the background; FinishedLoadingDatabase follows later on the UI thread.
        /// </summary>
        public void StartLoadingFormFromDatabaseByIdOrGuid(object formIdOrGuid)
        {
            Task.Run(() =>
            {
                Form form = ReadFromDatabase(formIdOrGuid);
                // ApplyToControl updates the FormControl, so it runs through the control's
                // Dispatcher rather than on the background task.
                _form.Dispatcher.BeginInvoke(new Action(() => FinishedLoadingDatabase?.Invoke(ApplyToControl(form))));
            });
        }

        public bool LoadFormFromDatabase(string guid)
        {
            return ApplyToControl(ReadFromDatabase(guid));
        }

        public bool ValidateForm()
        {
            return _form.Validate();
        }

        /// <summary>
        /// Exports what is on screen: unsaved values go in as a save event of their own, which the form's
        /// save events do not keep.
        /// </summary>
        public bool ExportToHl7()
        {
            ReadDataFromControl(false);
            // The form's own list is kept here so the finally block can put it back.
            List<SaveEvent> saveEvents = _formInfo.Data.SaveEvents;
            if (_isDirty || saveEvents.Count == 0)
            {
                // A new list is built so the added save event never enters the list the form
                // keeps.
                _formInfo.Data.SaveEvents = new List<SaveEvent>(saveEvents) { CreateSaveEvent() };
            }

            try
            {
                return new Hl7.Manager().Export(_formInfo);
            }
            finally
            {
                _formInfo.Data.SaveEvents = saveEvents;
            }
        }

        public void CloseFile()
        {
            // Clears the control, its undo history and all per-form state, which leaves no save
            // path and a clean dirty flag for the next form.
            _form.DeleteAllPages();
            _form.ClearSaveEvents();
            _form.ClearFormName();
            _form._undoManager.Reset();
            _formInfo = null;
            _savePath = null;
            _isDirty = false;
        }

        /// <summary>
        /// A null form (not found) gives false.
        /// </summary>
        private bool ApplyToControl(Form form)
        {
            if (form == null)
            {
                return false;
            }

            try
            {
                _formInfo = form;
                // Forms read from the database have no file path. OpenFile sets its own path after
                // this method returns.
                _savePath = null;

                _form.ClearSaveEvents();
                // The key values come from the command-line setting if it is non-empty, else from
                // the form's data, else from Settings.KeyValueString.
                _form.SetKeyValueString(!string.IsNullOrEmpty(Settings.CommandArgKeyValueString) ? Settings.CommandArgKeyValueString
                    : !string.IsNullOrEmpty(form.Data.KeyValueString) ? form.Data.KeyValueString : Settings.KeyValueString);
                _form.SetPages(form.Template.Pages);
                _form.SetTemplateGuid(form.Template.Guid);
                _form.SetTemplateRevision(form.Template.Revision);
                _form.SetFormName(form.Template.FormName);
                _form.SetAuthor(form.Template.Author);
                _form.SetDateTimeCreated(form.Template.DateCreated);
                _form.SetDataGuid(form.Data.Guid);
                _form.SetSaveEvents(form.Data.SaveEvents);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error showing form " + form.Template.FormName);
                return false;
            }

            // Loading is no change: nothing to undo and nothing to save
            _form._undoManager.Reset();
            FormIsDirty(false);
            return true;
        }

        private void ReadDataFromControl(bool createNewSaveEvent)
        {
            // Example: saving an unchanged form that already has two save events adds none. Saving
            // after an edit adds a third.
            if (createNewSaveEvent && (_isDirty || _form.GetSaveEvents().Count == 0))
            {
                _form.GetSaveEvents().Add(CreateSaveEvent());
            }

            _formInfo.Data.Guid = _form.GetDataGuid();
            _formInfo.Data.TemplateRevision = _form.GetTemplateRevision();
            _formInfo.Data.KeyValueString = _form.GetKeyValueString();
            // The list is copied, so later additions to the FormControl's list do not change
            // _formInfo.
            _formInfo.Data.SaveEvents = new List<SaveEvent>(_form.GetSaveEvents());
        }

        private SaveEvent CreateSaveEvent()
        {
            var saveEvent = new SaveEvent { Guid = Guid.NewGuid(), Author = Environment.UserName, Time = DateTime.Now };
            // Image, label, line and rectangle items hold no user value and are skipped. Every
            // other container adds one Field with its name and values.
            foreach (ContainerControl container in _form.Containers)
            {
                switch (container.Type)
                {
                    case ContainerControl.Types.Image:
                    case ContainerControl.Types.Label:
                    case ContainerControl.Types.Line:
                    case ContainerControl.Types.Rectangle:
                        break;
                    default:
                        saveEvent.Fields.Add(new Field { Name = container.FieldName, Values = container.FieldValues });
                        break;
                }
            }
            return saveEvent;
        }

        private bool SaveFileTo(string path, bool createNewSaveEvent)
        {
            ReadDataFromControl(createNewSaveEvent);
            if (!WriteFile(_formInfo, path))
            {
                return false;
            }

            // Remembered so the next SaveFile without a path writes to the same file.
            _savePath = path;
            FormIsDirty(false);
            return true;
        }

        /// <summary>
        /// TelbeVo takes the form as a file (filePath, else a copy written to the temp folder); the other
        /// databases take the Form.
        /// </summary>
        private bool SaveToDatabase(Form form, string filePath)
        {
            try
            {
                // Only TelbevoDatabaseManager is given a file path; any other manager receives the
                // Form object.
                if (!(_database is TelbevoDatabaseManager))
                {
                    return _database.SaveForm(form);
                }

                if (filePath == null)
                {
                    // The temporary copy is named by the data Guid, the same way as the cache
                    // files.
                    filePath = Path.Combine(Paths.GetTempDirectory(), GetFileName(form));
                    if (!WriteFile(form, filePath))
                    {
                        return false;
                    }
                }
                return _database.SaveForm(filePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error saving form to database");
                return false;
            }
        }

        private Form ReadFromDatabase(object formIdOrGuid)
        {
            try
            {
                Form form;
                Data data;
                // An int is treated as a row id. Anything else is cast to string, and any other
                // type makes that cast throw, which is logged and gives null.
                if (formIdOrGuid is int formId)
                {
                    form = _database.LoadTemplate(formId);
                    data = _database.LoadFormData(formId);
                }
                else
                {
                    form = _database.LoadTemplate((string)formIdOrGuid);
                    data = _database.LoadFormData((string)formIdOrGuid);
                }

                // The load needs both the template and the data; if either is missing, it counts
                // as not found.
                if (form == null || data == null)
                {
                    return null;
                }
                form.Data = data;
                return form;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error loading form " + formIdOrGuid + " from database");
                return null;
            }
        }

        private string GetNameOfFileToSave(string formName)
        {
            var dialog = new SaveFileDialog { Filter = SAVE_FILE_FILTER, DefaultExt = FORM_DATA_EXTENSION, FileName = formName };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private static string GetFileName(Form form)
        {
            return Conversion.GuidToString(form.Data.Guid) + FORM_DATA_EXTENSION;
        }

        private static Form ReadFile(string path)
        {
            var form = new Form();
            // The root must be read first, because the template and data reads search under the
            // root node it stores.
            form._xmlReader = Reader.FromFile(path);
            form.ReadRootFromXml();
            form.ReadTemplateFromXml();
            form.ReadDataFromXml();
            return form;
        }

        private static bool WriteFile(Form form, string path)
        {
            // A new Writer for each write, so no nodes are left over from an earlier write; the
            // root goes first because the other parts are added under it.
            form._xmlWriter = new Writer();
            form.SaveRootToXml();
            form.SaveTemplateToXml();
            form.SaveDataToXml();
            return form._xmlWriter.SaveFile(path);
        }

        private void FormIsDirty(bool isDirty)
        {
            // Sets the local flag and also tells listeners. The FormControl subscription in the
            // constructor only updates the local flag.
            _isDirty = isDirty;
            OnFormIsDirty?.Invoke(isDirty);
        }
    }
}
