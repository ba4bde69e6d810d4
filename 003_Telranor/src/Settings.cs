/*
 * Holds the update options with built-in defaults and overwrites them from a flat XML file, one
 * direct child element of the root per setting. Load reads the file into _xmlSettings and then
 * pulls each property through a typed Get overload. Each overload falls back to the property's
 * current value when its element is missing or can't be parsed, or when no file is loaded. A
 * partial file therefore changes only the settings it names.
 */
using System;
using System.Xml.Linq;

namespace Telranor.UpdateManager
{
    class Settings
    {
        /// <summary>
        /// Null until a file loads; while null, every Get returns its default because the resulting
        /// exception is caught.
        /// </summary>
        private XElement _xmlSettings;

        public int ConfigVersion { get; set; }
        public bool IsUpdateEnabled { get; set; }
        public bool UpdateOnStartup { get; set; }
        public DateTime UpdateTime { get; set; }
        public int MaxRandomMinuteDelay { get; set; }
        public bool IsServiceMode { get; set; }
        public bool IsWyUpdateLogEnabled { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUser { get; set; }
        public bool IsProxyPassEncrypted { get; set; }
        public string ProxyPass { get; set; }
        public bool UseCustomServerPath { get; set; }
        public string CustomServerPath { get; set; }

        public Settings()
        {
            ConfigVersion = 0;
            IsUpdateEnabled = true;
            UpdateOnStartup = true;
            // Scheduling uses only the hour, minute and second of this value, so the default check
            // time is 09:00:00 and the date part has no effect.
            UpdateTime = new DateTime(2013, 2, 20, 9, 0, 0);
            // Upper bound in minutes for the random delay added to each scheduled check; with 60
            // the delay drawn is 0 to 59 minutes.
            MaxRandomMinuteDelay = 60;
            IsServiceMode = false;
            IsWyUpdateLogEnabled = false;
            UseProxy = false;
            ProxyServer = "";
            ProxyUser = "";
            IsProxyPassEncrypted = false;
            ProxyPass = "";
            UseCustomServerPath = false;
            CustomServerPath = "";
        }

        public bool Load(string path)
        {
            try
            {
                // If the file is missing or is not well-formed XML, this throws and Load returns
                // false with every property unchanged, since the Get calls below never throw.
                _xmlSettings = XElement.Load(path);
                ConfigVersion = Get("config_version", ConfigVersion);
                IsUpdateEnabled = Get("enable_updates", IsUpdateEnabled);
                UpdateOnStartup = Get("update_on_startup", UpdateOnStartup);
                UpdateTime = Get("update_time", UpdateTime);
                MaxRandomMinuteDelay = Get("max_random_delay", MaxRandomMinuteDelay);
                IsServiceMode = Get("service_mode", IsServiceMode);
                IsWyUpdateLogEnabled = Get("enable_wyupdate_log", IsWyUpdateLogEnabled);
                UseProxy = Get("use_proxy", UseProxy);
                ProxyServer = Get("proxy_server", ProxyServer);
                ProxyUser = Get("proxy_user", ProxyUser);
                IsProxyPassEncrypted = Get("is_proxy_pass_encrypted", IsProxyPassEncrypted);
                ProxyPass = Get("proxy_pass", ProxyPass);
                UseCustomServerPath = Get("use_custom_server_path", UseCustomServerPath);
                CustomServerPath = Get("custom_server_path", CustomServerPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Get(string settingName, bool defaultValue)
        {
            try
            {
                // Element returns null for a missing child, so the Value access throws and the
                // catch turns an absent setting into the default.
                string value = _xmlSettings.Element(settingName).Value;
                return StringToBool(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Matches YES or TRUE in any letter case, or exactly 1; any other present text, such as
        /// NO, 0 or 2, gives false rather than the default.
        /// </summary>
        private bool StringToBool(string value)
        {
            if (String.Compare(value, "YES", true) == 0 ||
                String.Compare(value, "TRUE", true) == 0 ||
                value == "1")
                return true;

            return false;
        }

        public DateTime Get(string settingName, DateTime defaultValue)
        {
            try
            {
                // Parsed with the current culture's formats; a value such as 14:30 parses to today
                // at that time, and only its time of day matters to scheduling.
                return DateTime.Parse(_xmlSettings.Element(settingName).Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        public int Get(string settingName, int defaultValue)
        {
            try
            {
                // Non-numeric or out-of-range text, such as 30min, falls back to the default.
                return int.Parse(_xmlSettings.Element(settingName).Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        public string Get(string settingName, string defaultValue)
        {
            try
            {
                // Returns the element text as is, so an empty element yields an empty string
                // rather than the default.
                return _xmlSettings.Element(settingName).Value;
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
