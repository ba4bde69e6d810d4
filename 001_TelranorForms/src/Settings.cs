/*
 * Keeps the application's settings as static properties. Load reads them from Settings.xml in the
 * data folder, and Save writes them back, both through one shared XmlSettings instance. Load,
 * which Initialize calls, must run before Save, because only Load creates that instance. Strings
 * and ints use XmlSettings' typed overloads directly. Booleans and doubles go through text and
 * Conversion in the private helpers. The database type and server address from the command line
 * are kept apart from the values to store: DatabaseType and DatabaseTypeToBeSaved split the type,
 * and _commandArgMySqlIp records the address.
 */
using System;
using System.IO;
using NLog;

namespace Telranor.Forms
{
    public static class Settings
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used when printer_config_path is absent from the settings file.
        /// </summary>
        public const string DEFAULT_CP_CONFIG_PATH = @"C:\CAREpoint\CPConfig.xml";
        private const string SETTINGS_FILE_NAME = "Settings.xml";

        private static XmlSettings _xmlSettings;
        /// <summary>
        /// Null when no address came on the command line; Save compares DatabaseServerIp with it.
        /// </summary>
        private static string _commandArgMySqlIp;

        /// <summary>
        /// Fixed at FillOut by its initializer; it is neither loaded nor saved.
        /// </summary>
        public static Modes Mode { get; } = Modes.FillOut;

        public static bool CarepointMode { get; set; }
        public static bool EnsureFormViewerInstanceIsOpened { get; set; }
        public static bool ShowInstantRecallButton { get; set; }
        public static bool EnableUpdates { get; set; }
        /// <summary>
        /// The type this run uses; it differs from DatabaseTypeToBeSaved only when the command line
        /// gave a type.
        /// </summary>
        public static DatabaseType DatabaseType { get; set; }
        /// <summary>
        /// The type Save writes; Load fills it from the file, whatever the command line says.
        /// </summary>
        public static DatabaseType DatabaseTypeToBeSaved { get; set; }
        public static string DatabaseServerIp { get; set; }
        public static string DatabasePath { get; set; }
        public static string TelbevoBaseUrl { get; set; }
        public static string TelbevoApiKey { get; set; }
        public static bool EnableRecentForms { get; set; }
        public static int MaxRecentFormAgeInSeconds { get; set; }
        public static int MaxRecentFormCount { get; set; }
        public static string Hl7ExportPath { get; set; }
        public static string PrinterConfigPath { get; set; }
        public static string SettingsPassword { get; set; }
        public static string EditingPassword { get; set; }
        public static string KeyValueString { get; set; }
        public static string CommandArgKeyValueString { get; set; }

        /// <summary>
        /// Defaults to true, so a new or empty settings file reports a first run until false is set
        /// and saved.
        /// </summary>
        public static bool IsFirstRun { get; set; }
        public static double WindowLeft { get; set; }
        public static double WindowTop { get; set; }
        public static double WindowWidth { get; set; }
        public static double WindowHeight { get; set; }
        public static bool WindowIsMaximized { get; set; }
        public static double PrintControlWindowWidth { get; set; }
        public static double PrintControlWindowHeight { get; set; }

        /// <summary>
        /// Private setters: these two are read from the file and written back unchanged by Save,
        /// since nothing outside can set them.
        /// </summary>
        public static int DefaultZoomPercentage { get; private set; }
        public static bool SkipPrintPreviewDialog { get; private set; }

        public static void Initialize(CommandArguments commandArguments)
        {
            // on a first start the data folder does not exist yet, and the settings file is created in it
            Directory.CreateDirectory(Paths.GetDataDirectory());
            Load(commandArguments);
        }

        public static void Load(CommandArguments commandArguments)
        {
            // Calling Load again replaces _xmlSettings and every property, which discards unsaved
            // changes.
            string filePath = Path.Combine(Paths.GetDataDirectory(), SETTINGS_FILE_NAME);
            _logger.Info("Loading settings from " + filePath);
            _xmlSettings = new XmlSettings(filePath);

            CarepointMode = GetSetting("carepoint_mode", false);
            EnsureFormViewerInstanceIsOpened = GetSetting("ensure_form_viewer_instance_is_opened", false);
            ShowInstantRecallButton = GetSetting("show_instant_recall_button", false);
            EnableUpdates = GetSetting("enable_updates", true);
            // The file stores the enum as an int, and the cast accepts any int, so a stored 7
            // gives (DatabaseType)7 even without such a member.
            DatabaseTypeToBeSaved = (DatabaseType)_xmlSettings.GetSetting("database_type", (int)DatabaseType.MySql);
            DatabaseServerIp = _xmlSettings.GetSetting("database_server_ip", "localhost");
            DatabasePath = _xmlSettings.GetSetting("database_path", "");
            TelbevoBaseUrl = _xmlSettings.GetSetting("telbevo_base_url", "");
            TelbevoApiKey = _xmlSettings.GetSetting("telbevo_api_key", "");
            EnableRecentForms = GetSetting("enable_recent_forms", true);
            // The default is 2 * 60 * 60 = 7200 seconds, which is two hours.
            MaxRecentFormAgeInSeconds = _xmlSettings.GetSetting("max_recent_form_age_in_seconds", 2 * 60 * 60);
            MaxRecentFormCount = _xmlSettings.GetSetting("max_recent_form_count", 0);
            Hl7ExportPath = _xmlSettings.GetSetting("hl7_export_path", "");
            PrinterConfigPath = _xmlSettings.GetSetting("printer_config_path", DEFAULT_CP_CONFIG_PATH);
            SettingsPassword = _xmlSettings.GetSetting("settings_password", "");
            EditingPassword = _xmlSettings.GetSetting("editing_password", "");
            KeyValueString = _xmlSettings.GetSetting("key_value_string", "");

            IsFirstRun = GetSetting("is_first_run", true);
            WindowLeft = GetSetting("window_left", 0.0);
            WindowTop = GetSetting("window_top", 0.0);
            WindowWidth = GetSetting("window_width", 1024.0);
            WindowHeight = GetSetting("window_height", 768.0);
            WindowIsMaximized = GetSetting("window_is_maximized", false);
            PrintControlWindowWidth = GetSetting("print_control_window_width", 600.0);
            PrintControlWindowHeight = GetSetting("print_control_window_height", 400.0);

            // Read through the int overload, unlike the window sizes, which are doubles read
            // through Conversion.
            DefaultZoomPercentage = _xmlSettings.GetSetting("default_zoom_percentage", 100);
            SkipPrintPreviewDialog = GetSetting("skip_print_preview_dialog", false);

            // database_type= and mysql_ip= on the command line are used for this run only and are not saved
            DatabaseType = commandArguments.DatabaseType ?? DatabaseTypeToBeSaved;
            _commandArgMySqlIp = commandArguments.MySqlIp;
            if (_commandArgMySqlIp != null)
            {
                DatabaseServerIp = _commandArgMySqlIp;
            }
        }

        public static bool Save()
        {
            SetSetting("carepoint_mode", CarepointMode);
            SetSetting("ensure_form_viewer_instance_is_opened", EnsureFormViewerInstanceIsOpened);
            SetSetting("show_instant_recall_button", ShowInstantRecallButton);
            SetSetting("enable_updates", EnableUpdates);
            _xmlSettings.SetSetting("database_type", (int)DatabaseTypeToBeSaved);
            // While the address still equals the command-line one, the stored entry is left as
            // loaded. A user who enters that same address also leaves the entry unchanged.
            if (DatabaseServerIp != _commandArgMySqlIp)
            {
                _xmlSettings.SetSetting("database_server_ip", DatabaseServerIp);
            }
            _xmlSettings.SetSetting("database_path", DatabasePath);
            _xmlSettings.SetSetting("telbevo_base_url", TelbevoBaseUrl);
            _xmlSettings.SetSetting("telbevo_api_key", TelbevoApiKey);
            SetSetting("enable_recent_forms", EnableRecentForms);
            _xmlSettings.SetSetting("max_recent_form_age_in_seconds", MaxRecentFormAgeInSeconds);
            _xmlSettings.SetSetting("max_recent_form_count", MaxRecentFormCount);
            _xmlSettings.SetSetting("hl7_export_path", Hl7ExportPath);
            _xmlSettings.SetSetting("printer_config_path", PrinterConfigPath);
            _xmlSettings.SetSetting("settings_password", SettingsPassword);
            _xmlSettings.SetSetting("editing_password", EditingPassword);
            _xmlSettings.SetSetting("key_value_string", KeyValueString);

            SetSetting("is_first_run", IsFirstRun);
            SetSetting("window_left", WindowLeft);
            SetSetting("window_top", WindowTop);
            SetSetting("window_width", WindowWidth);
            SetSetting("window_height", WindowHeight);
            SetSetting("window_is_maximized", WindowIsMaximized);
            SetSetting("print_control_window_width", PrintControlWindowWidth);
            SetSetting("print_control_window_height", PrintControlWindowHeight);

            _xmlSettings.SetSetting("default_zoom_percentage", DefaultZoomPercentage);
            SetSetting("skip_print_preview_dialog", SkipPrintPreviewDialog);

            // A failed save is logged and returned as false; the in-memory properties keep their
            // values either way.
            bool isSaved = _xmlSettings.Save();
            if (!isSaved)
            {
                _logger.Error("Error saving settings");
            }
            return isSaved;
        }

        /// <summary>
        /// A missing entry arrives as empty text, so Conversion, given defaultValue, decides the
        /// result.
        /// </summary>
        private static bool GetSetting(string xPath, bool defaultValue)
        {
            return Conversion.StringToBool(_xmlSettings.GetSetting(xPath, ""), defaultValue);
        }

        private static double GetSetting(string xPath, double defaultValue)
        {
            return Conversion.StringToDouble(_xmlSettings.GetSetting(xPath, ""), defaultValue);
        }

        private static void SetSetting(string xPath, bool value)
        {
            // Convert.ToString gives "True" or "False" for a bool, and current-culture text for a
            // double.
            _xmlSettings.SetSetting(xPath, Convert.ToString(value));
        }

        private static void SetSetting(string xPath, double value)
        {
            _xmlSettings.SetSetting(xPath, Convert.ToString(value));
        }
    }
}
