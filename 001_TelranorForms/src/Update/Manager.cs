/*
 * Starts the external update manager and forwards what it reports into this program's NLog log.
 * Initialize subscribes to the check and log events before it loads settings and starts, so
 * messages raised during those calls are logged too. Any exception during startup is logged, and
 * Initialize still returns normally.
 */
using Telranor.UpdateManager;
using NLog;
using System;

namespace Telranor.Forms.Update
{
    internal class Manager
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private IUpdateManager _updateManager;

        public void Initialize()
        {
            // Three blank entries set this startup apart from earlier output in the log.
            _logger.Log(LogLevel.Info, "");
            _logger.Log(LogLevel.Info, "");
            _logger.Log(LogLevel.Info, "");
            try
            {
                _updateManager = new Telranor.UpdateManager.UpdateManager();

                // Hook up event handler for when an update check is complete
                _updateManager.UpdateCheckEvent += OnUpdateCheckEvent;
                _updateManager.UpdateLogEvent += OnUpdateLogEvent;

                // Settings come from a fixed file name in the program's data directory.
                string settingsPath = System.IO.Path.Combine(Paths.GetDataDirectory(), "Telranor.UpdateManager.config");
                _updateManager.LoadSettings(settingsPath);

                _updateManager.Start();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                _logger.Log(LogLevel.Error, "Error initializing UpdateManager: " + ex.Message);
            }
        }

        // Event handler for UpdateCheckEvent
        private void OnUpdateCheckEvent(object sender, UpdateCheckEventArgs e)
        {
            // Every check result is logged by name.
            _logger.Log(LogLevel.Info, "Update Manager Result: " + e.Result.ToString());
            switch (e.Result)
            {
                case UpdateCheckResult.NewUpdate:
                    break;
                case UpdateCheckResult.NoUpdate:
                    break;
                case UpdateCheckResult.Error:
                    break;
                case UpdateCheckResult.Exception:
                    break;
                case UpdateCheckResult.UpdateCanceled:
                    break;
            }
        }

        private void OnUpdateLogEvent(object sender, LogEventArgs e)
        {
            _logger.Log(LogLevel.Info, "Update Manager Log: " + e.Message);
        }
    }
}
