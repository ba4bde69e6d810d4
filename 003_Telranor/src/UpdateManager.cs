/*
 * Schedules and runs wyUpdate.exe and reports each run's exit code as an UpdateCheckResult.
 * LoadSettings fills the shared Settings object, first copying a sample file if none exists. Start
 * may queue an immediate check and then arms a one-shot timer for the daily check time plus a
 * random delay. Each timer tick queues a check and re-arms the timer. Every check goes through the
 * single BackgroundWorker: DoWork builds the command line from the settings, runs the process and
 * waits for it, and the completion handler raises UpdateCheckEvent. Progress text flows out
 * through UpdateLogEvent.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Timers;

namespace Telranor.UpdateManager
{
    /// <summary>
    /// Start and the scheduling methods act on whatever settings are loaded, and these are the
    /// defaults if LoadSettings was never called.
    /// </summary>
    public interface IUpdateManager 
    {
        string OverrideServerPath { get; set; }

        event EventHandler<UpdateCheckEventArgs> UpdateCheckEvent;
        event EventHandler<LogEventArgs> UpdateLogEvent;

        bool LoadSettings(); // Settings file is in same directory as .dll
        bool LoadSettings(string path);
        void Start();
        void SetServiceMode(bool set);
        void EnableLogging(bool enable);
        void SetRandomMinuteDelay(int maxMinuteDelay);
        void SetUpdateTime(DateTime time);
        void StartUpdateCheckTimer();
        void Stop();
        bool JustCheckForUpdates();
        bool UpdateService();
        bool CheckForUpdatesAndUpdate();
    }

    /// <summary>
    /// The numeric values are read straight from wyUpdate's process exit code; Exception is also
    /// produced locally when starting or waiting for the process throws.
    /// </summary>
    public enum UpdateCheckResult
    {
        Exception = -1,
        NoUpdate = 0,
        Error = 1,
        NewUpdate = 2,
        UpdateCanceled = 3
    }

    /// <summary>
    /// The public check methods pick one of these and pass it as the BackgroundWorker argument, and
    /// DoWork uses it to choose the wyUpdate command lines to run.
    /// </summary>
    internal enum UpdateType
    {
        CheckAndUpdate,
        JustCheck,
        UpdateService,
        CheckAndUpdateService,
    }

    public class UpdateCheckEventArgs : EventArgs
    {
        public UpdateCheckResult Result { get; set; }
    }

    public class LogEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class UpdateManager : IUpdateManager
    {
        private System.Timers.Timer _updateCheckTimer = new System.Timers.Timer();
        /// <summary>
        /// A single worker handles every wyUpdate run, which limits the manager to one run at a
        /// time.
        /// </summary>
        private BackgroundWorker _backgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Starts with the built-in defaults, which stay in effect if no settings file loads; the
        /// Set methods below change it only in memory.
        /// </summary>
        private Settings _settings = new Settings();

        public event EventHandler<UpdateCheckEventArgs> UpdateCheckEvent;
        public event EventHandler<LogEventArgs> UpdateLogEvent;

        /// <summary>
        /// Passed to wyUpdate as the server when set; a custom server path enabled in the settings
        /// takes precedence over it.
        /// </summary>
        public string OverrideServerPath { get; set; }

        public UpdateManager()
        {
            // With AutoReset off the timer fires once per arming, so every reschedule computes a
            // fresh interval to the next daily time.
            _updateCheckTimer.AutoReset = false;
            _updateCheckTimer.Elapsed += DelayTimerElapsed;

            _backgroundWorker.DoWork += DoWork;
            _backgroundWorker.RunWorkerCompleted += RunWorkerCompleted;
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            var updateType = (UpdateType)e.Argument;
            
            switch (updateType)
            {
                case UpdateType.CheckAndUpdate:
                    e.Result = RunWyUpdate("/quickcheck /noerr");
                    break;

                case UpdateType.JustCheck:
                    e.Result = RunWyUpdate("/quickcheck /justcheck /noerr");
                    break;

                case UpdateType.UpdateService:
                    e.Result = RunWyUpdate("/fromservice");
                    break;

                // Service mode first only checks, and runs the /fromservice update only when that
                // check reports NewUpdate; the reported result is then the update run's, otherwise
                // the check's.
                case UpdateType.CheckAndUpdateService:
                    e.Result = RunWyUpdate("/quickcheck /justcheck /noerr");

                    // If an update was found then run the update command
                    if ((UpdateCheckResult)e.Result == UpdateCheckResult.NewUpdate)
                    {
                        e.Result = RunWyUpdate("/fromservice");
                    }
            
                    break;
            }
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Hands the final result chosen in DoWork to UpdateCheckEvent subscribers.
            OnUpdateCheckEvent((UpdateCheckResult)e.Result);
        }

        private void LogUpdateCheckResult(UpdateCheckResult result)
        {
            switch (result)
            {
                case UpdateCheckResult.Exception:
                    OnUpdateLogEvent("Exception checking for updates.");
                    break;

                case UpdateCheckResult.NoUpdate:
                    OnUpdateLogEvent("No new updates found.");
                    break;

                case UpdateCheckResult.Error:
                    OnUpdateLogEvent("Error checking for updates.");
                    break;

                case UpdateCheckResult.NewUpdate:
                    OnUpdateLogEvent("New update found.");
                    break;

                case UpdateCheckResult.UpdateCanceled:
                    OnUpdateLogEvent("Update canceled.");
                    break;

                // Reached for exit codes outside the defined values, e.g. 5, which ToString prints
                // as the number.
                default:
                    OnUpdateLogEvent("Uknown return code encountered: " + result.ToString());
                    break;
            }
        }

        /// <summary>
        /// The check only queues the background run, so the next check is scheduled at once; if a
        /// run is already in progress, this check is skipped but the schedule still advances.
        /// </summary>
        private void DelayTimerElapsed(object sender, ElapsedEventArgs e)
        {
            CheckForUpdatesAndUpdate();
            ScheduleNextUpdateCheck();
        }

        private void ScheduleNextUpdateCheck()
        {
            // Schedule next update check
            TimeSpan nextCheckTimeSpan = new DateTime(DateTime.Now.Year,
                DateTime.Now.Month, DateTime.Now.Day, _settings.UpdateTime.Hour,
                _settings.UpdateTime.Minute, _settings.UpdateTime.Second) - DateTime.Now;

            // Flip time by 24 hours if update time occurs between midnight and now
            if (nextCheckTimeSpan.TotalMilliseconds <= 0)
            {
                // Example: at 10:30 with an update time of 09:00 the span is -1:30, so adding a
                // day gives 22:30 until tomorrow's 09:00; at 08:00 it stays 1:00.
                nextCheckTimeSpan += TimeSpan.FromDays(1);
            }
            // The random delay comes after the flip, so a check just run at today's time is not run again today.
            nextCheckTimeSpan += TimeSpan.FromMinutes(new Random().Next(_settings.MaxRandomMinuteDelay));

            OnUpdateLogEvent("Next update check scheduled for: " + (DateTime.Now + nextCheckTimeSpan).ToString());
            // The interval includes the random delay, so with a 60 minute maximum the 22:30
            // example fires between 22:30 and 23:29 from now.
            _updateCheckTimer.Interval = nextCheckTimeSpan.TotalMilliseconds;
            _updateCheckTimer.Start();
        }

        public bool LoadSettings()
        {
            // Assumes settings file is in same directory as .dll
            string settingsFile = Path.Combine(Path.GetDirectoryName(
                Assembly.GetAssembly(typeof(UpdateManager)).Location),
                "Telranor.UpdateManager.config");

            // The file is looked up in the directory of the assembly that contains UpdateManager.
            return LoadSettings(settingsFile);
        }
        
        public bool LoadSettings(string path)
        {
            LogVersion();
            HandleSampleSettingsFile(path);// if settings file does not exist, copy sample

            // On failure the settings keep their prior values (the defaults on a first call), and
            // false is returned so the caller can tell.
            bool result = _settings.Load(path);

            if (result)
                OnUpdateLogEvent("Success loading update settings from: " + path);
            else
            {
                OnUpdateLogEvent("Error loading update settings from: " + path);
                OnUpdateLogEvent("Using default settings.");
            }

            // Logged after either outcome, so the effective settings, defaults included, always
            // appear in the log.
            LogSettings();
            return result;
        }

        private void HandleSampleSettingsFile(string settingsPath)
        {
            if (File.Exists(settingsPath))
                return;

            OnUpdateLogEvent("Settings file doesn't exist: " + settingsPath);

            //If they don't have a settings file copy the sample location
            string sampleSettingsPath = settingsPath.Replace(".config", "_sample.config");

            // E.g. Telranor.UpdateManager.config is copied from
            // Telranor.UpdateManager_sample.config; with overwrite false, a failure such as a
            // missing sample is only logged, Load then fails and the defaults stay in use.
            try
            {
                OnUpdateLogEvent("Copying sample settings file " + sampleSettingsPath + " to " + settingsPath);
                File.Copy(sampleSettingsPath, settingsPath, false);
            }
            catch (Exception e)
            {
                OnUpdateLogEvent("Error copying sample settings file: " + e.Message);
            }
        }

        private void LogSettings()
        {
            OnUpdateLogEvent("Settings:");
            OnUpdateLogEvent("\tConfig Version: " + _settings.ConfigVersion.ToString());
            OnUpdateLogEvent("\tEnable updates: " + BoolToString(_settings.IsUpdateEnabled));
            OnUpdateLogEvent("\tUpdate on startup: " + BoolToString(_settings.UpdateOnStartup));
            OnUpdateLogEvent("\tUpdate time: " + _settings.UpdateTime.ToShortTimeString());
            OnUpdateLogEvent("\tMax random minute delay: " + _settings.MaxRandomMinuteDelay.ToString());
            OnUpdateLogEvent("\tService mode: " + BoolToString(_settings.IsServiceMode));
            OnUpdateLogEvent("\tEnable wyupdate log: " + BoolToString(_settings.IsWyUpdateLogEnabled));
            OnUpdateLogEvent("\tUse proxy: " + BoolToString(_settings.UseProxy));
            OnUpdateLogEvent("\tProxy server: " + _settings.ProxyServer);
            OnUpdateLogEvent("\tProxy user: " + _settings.ProxyUser);
            // Shows only whether a password is set, never its text.
            OnUpdateLogEvent("\tProxy pass: " + (string.IsNullOrEmpty(_settings.ProxyPass) ? "" : "********"));
            OnUpdateLogEvent("\tIs proxy pass encrypted: " + BoolToString(_settings.IsProxyPassEncrypted));
            OnUpdateLogEvent("\tUse custom server path: " + BoolToString(_settings.UseCustomServerPath));
            OnUpdateLogEvent("\tCustom server path: " + _settings.CustomServerPath);
        }

        private string BoolToString(bool value)
        {
            if (value)
                return "YES";

            return "NO";
        }

        // Starts the thread that runs the checks
        public void Start()
        {
            // If update on startup is enabled
            if (_settings.UpdateOnStartup)
            {
                // Only queues the background run, so scheduling below proceeds immediately; the
                // startup check depends on UpdateOnStartup alone, not on IsUpdateEnabled.
                CheckForUpdatesAndUpdate();
            }

            // If checks are enabled
            if (_settings.IsUpdateEnabled)
            {
                ScheduleNextUpdateCheck();
            }
        }

        // Sets value to determine if update needs to be run from service
        public void SetServiceMode(bool set)
        {
            // Read at the next check, where it switches CheckForUpdatesAndUpdate to the
            // check-then-/fromservice sequence.
            _settings.IsServiceMode = set;
        }

        // Enables wyupdate verbose logging (to file)
        public void EnableLogging(bool enable)
        {
            // Read on each run; when on, later command lines write a wyUpdate log file into the
            // assembly directory.
            _settings.IsWyUpdateLogEnabled = enable;
        }

        public void SetRandomMinuteDelay(int maxMinuteDelay)
        {
            // Takes effect at the next scheduling; 0 removes the random delay.
            _settings.MaxRandomMinuteDelay = maxMinuteDelay;
        }

        public void SetUpdateTime(DateTime time)
        {
            _settings.UpdateTime = time;
            OnUpdateLogEvent("Update check time set to: " + time.ToShortTimeString());
            // Re-arms at once with an interval for the new time, even if the timer was stopped or
            // IsUpdateEnabled is off.
            ScheduleNextUpdateCheck();
        }

        private void LogVersion()
        {
            var version = Assembly.GetAssembly(typeof(UpdateManager)).GetName().Version.ToString();
            OnUpdateLogEvent("UpdateManager.dll version: " + version);
        }

        public void StartUpdateCheckTimer()
        {
            // Arms the timer without Start's startup check and without consulting IsUpdateEnabled.
            ScheduleNextUpdateCheck();
        }

        public void Stop()
        {
            // Only halts scheduling; a wyUpdate run already in progress is not stopped.
            _updateCheckTimer.Stop();
            OnUpdateLogEvent("Update check timer stopped.");
        }

        protected virtual void OnUpdateCheckEvent(UpdateCheckResult result)
        {
            var args = new UpdateCheckEventArgs();
            args.Result = result;

            // Handlers run synchronously on the calling thread, which for messages from
            // RunWyUpdate is the worker thread and for timer-driven messages a timer thread.
            if (UpdateCheckEvent != null)
                UpdateCheckEvent(this, args);
        }

        protected virtual void OnUpdateLogEvent(string message)
        {
            var args = new LogEventArgs();
            args.Message = message;

            if (UpdateLogEvent != null)
                UpdateLogEvent(this, args);
        }

        // Checks for updates and updates
        public bool CheckForUpdatesAndUpdate()
        {
            OnUpdateLogEvent("Checking for updates and updating if available...");

            if (_settings.IsServiceMode)
                return StartBackgroundProcess(UpdateType.CheckAndUpdateService);

            return StartBackgroundProcess(UpdateType.CheckAndUpdate);
        }

        // Checks for updates without updating
        public bool JustCheckForUpdates()
        {
            OnUpdateLogEvent("Just checking for updates...");
            return StartBackgroundProcess(UpdateType.JustCheck);
        }

        // Updates the service
        public bool UpdateService()
        {
            OnUpdateLogEvent("Updating service...");
            return StartBackgroundProcess(UpdateType.UpdateService);
        }

        private bool StartBackgroundProcess(UpdateType updateType)
        {
            // A request made while a run is in progress is dropped and reported through the false
            // return, not queued.
            if (_backgroundWorker.IsBusy)
            {
                OnUpdateLogEvent("Cannot run background process (another process in progress)!");
                return false;
            }

            // Returns at once; the outcome arrives later through UpdateCheckEvent.
            _backgroundWorker.RunWorkerAsync(updateType);
            return true;
        }

        private static string SanitizeArgument(string value)
        {
            // Removes double quotes so a value cannot end its quoted argument early; e.g. ab"c
            // becomes abc, and null becomes empty.
            return value == null ? "" : value.Replace("\"", "");
        }

        private UpdateCheckResult RunWyUpdate(string commandLine)
        {
            if (_settings.UseProxy)
            {
                // Example: server host:8080, password p and user u append -proxy:"host:8080"
                // -proxyp:"p" -proxyu:"u" to the command line.
                string proxyCommandLine = string.Format(" -proxy:\"{0}\" -proxyp:\"{1}\" -proxyu:\"{2}\"",
                    SanitizeArgument(_settings.ProxyServer), SanitizeArgument(_settings.ProxyPass), SanitizeArgument(_settings.ProxyUser));

                commandLine += proxyCommandLine;
            }

            string serverCommandLine = "";

            if (!string.IsNullOrEmpty(OverrideServerPath))
            {
                serverCommandLine = string.Format(" -server=\"{0}\"", SanitizeArgument(OverrideServerPath));
            }

            // Assigned after the override, so the custom path from the settings wins when both are
            // present.
            if (_settings.UseCustomServerPath)
                serverCommandLine = string.Format(" -server=\"{0}\"", SanitizeArgument(_settings.CustomServerPath));

            if (!string.IsNullOrEmpty(serverCommandLine))
            {
                commandLine += serverCommandLine;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            // wyUpdate.exe is run from this assembly's directory, which is also where the log
            // files are written.
            startInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            startInfo.FileName = "wyUpdate.exe";

            // Logging flags go last, and a /fromservice in the arguments selects the service log
            // file.
            if (_settings.IsWyUpdateLogEnabled)
                AddLoggingToCommandLine(ref commandLine, startInfo.WorkingDirectory);

            startInfo.Arguments = commandLine;
            startInfo.WindowStyle = ProcessWindowStyle.Normal;

            try
            {
                OnUpdateLogEvent("Running: " + startInfo.WorkingDirectory + "\\" + startInfo.FileName);

                string logCommandLine = commandLine;
                string proxyPass = SanitizeArgument(_settings.ProxyPass);

                // Masks the exact segment built above, using the same sanitized password so the
                // text matches.
                if (_settings.UseProxy && !string.IsNullOrEmpty(proxyPass))
                    logCommandLine = commandLine.Replace(" -proxyp:\"" + proxyPass + "\"", " -proxyp:\"********\"");

                OnUpdateLogEvent("Command Line: " + logCommandLine);

                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    // Blocks the worker thread until wyUpdate exits; any exit code, defined or
                    // not, is cast to the result.
                    UpdateCheckResult result = (UpdateCheckResult)process.ExitCode;
                    LogUpdateCheckResult(result);
                    return result;
                }
            }
            catch (Exception e)
            {
                // E.g. a missing wyUpdate.exe lands here and is reported as Exception (-1).
                OnUpdateLogEvent("Update check excpetion: " + e.Message);
                return UpdateCheckResult.Exception;
            }
        }

        private void AddLoggingToCommandLine(ref string commandLine, string directory)
        {
            string fileName;
            string loggingFlag;

            // See if wyUpdate was called from the service and change log file name accordingly
            if (commandLine.Contains("/fromservice"))
            {
                fileName = "wyUpdateServiceLog.txt";
                loggingFlag = " /logfile=\"";
            }
            else
            {
                fileName = "wyUpdateLog.txt";
                loggingFlag = " /outputinfo=\"";
            }

            commandLine = commandLine + loggingFlag + Path.Combine(directory, fileName) + "\"";
        }
    }
}
