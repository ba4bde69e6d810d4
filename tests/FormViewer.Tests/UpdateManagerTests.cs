/*
 * Tests UpdateManager by loading a generated XML settings file that points at a custom server file
 * holding a version string. Each test uses its own GUID-named settings and server files in the
 * temp folder, and Dispose deletes them. The constructor switches the current directory and
 * Dispose restores it. Results arrive through events: check results are queued for a timed wait,
 * and log messages are collected in a list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Telranor.UpdateManager;
using Xunit;

namespace Telranor.Tests
{
    public class UpdateManagerTests : IDisposable
    {
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), "Telranor.UpdateManager." + Guid.NewGuid().ToString("N") + ".config");
        private readonly string _serverPath = Path.Combine(Path.GetTempPath(), "update-server-" + Guid.NewGuid().ToString("N") + ".txt");

        public UpdateManagerTests()
        {
            // The check starts wyUpdate.exe (the stand-in from stubs/) by name with its assembly folder as working
            // directory. Windows looks for it there; Mono looks in the caller's current directory, so the tests run
            // from that folder (they write nothing there).
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(UpdateCheckResult).Assembly.Location);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
            File.Delete(_settingsPath);
            // File.Delete does not throw for a missing file, so tests that never write the server
            // file still clean up.
            File.Delete(_serverPath);
        }

        [Fact]
        public void StartReportsNewUpdateWhenTheCustomServerHoldsANewerVersion()
        {
            // The installed FormViewer.exe beside wyUpdate.exe is 1.0.0.0.
            File.WriteAllText(_serverPath, "1.2.0.0");
            IUpdateManager updateManager = new Telranor.UpdateManager.UpdateManager();
            // The result comes from an event raised after Start returns, and TryTake waits up to
            // 30 seconds for it before the test fails.
            var results = new BlockingCollection<UpdateCheckResult>();
            updateManager.UpdateCheckEvent += (sender, e) => results.Add(e.Result);

            // Updates are disabled in the file, yet with update_on_startup set to YES a startup
            // check is still expected.
            Assert.True(updateManager.LoadSettings(WriteSettings("YES")));
            updateManager.Start();

            Assert.True(results.TryTake(out UpdateCheckResult result, TimeSpan.FromSeconds(30)));
            Assert.Equal(UpdateCheckResult.NewUpdate, result);
        }

        [Fact]
        public void StartRunsNoCheckWhenUpdateOnStartupIsNo()
        {
            IUpdateManager updateManager = new Telranor.UpdateManager.UpdateManager();
            var log = new List<string>();
            updateManager.UpdateLogEvent += (sender, e) => log.Add(e.Message);

            Assert.True(updateManager.LoadSettings(WriteSettings("NO")));
            updateManager.Start();

            // The log line must match exactly, including its leading tab.
            Assert.Contains("\tUpdate on startup: NO", log);
            Assert.DoesNotContain(log, message => message.StartsWith("Checking for updates"));
        }

        [Fact]
        public void AnUpdateTimeLaterTodayIsScheduledForToday()
        {
            IUpdateManager updateManager = new Telranor.UpdateManager.UpdateManager();
            var log = new List<string>();
            updateManager.UpdateLogEvent += (sender, e) => log.Add(e.Message);
            // With the update time 5 minutes ahead and this delay set, the check falls within a
            // window of 4 to 6 minutes.
            updateManager.SetRandomMinuteDelay(1);

            // Past midnight the flip makes it tomorrow's, still five minutes away.
            updateManager.SetUpdateTime(DateTime.Now.AddMinutes(5));
            updateManager.Stop();

            const string scheduled = "Next update check scheduled for: ";
            // The time after the prefix is parsed and compared with now. For example, a time set 5
            // minutes ahead gives a wait of about 5 minutes.
            TimeSpan wait = DateTime.Parse(log.Find(message => message.StartsWith(scheduled)).Substring(scheduled.Length)) - DateTime.Now;
            Assert.InRange(wait.TotalMinutes, 4, 6);
        }

        private string WriteSettings(string updateOnStartup)
        {
            // The server path is placed into the XML unescaped, and a fixed NO for enable_updates
            // sits alongside the chosen startup value.
            File.WriteAllText(_settingsPath, "<update_settings><enable_updates>NO</enable_updates>" +
                $"<update_on_startup>{updateOnStartup}</update_on_startup><use_custom_server_path>YES</use_custom_server_path>" +
                $"<custom_server_path>{_serverPath}</custom_server_path></update_settings>");
            return _settingsPath;
        }
    }
}
