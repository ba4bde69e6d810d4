/*
 * Checks that the static Settings class saves to and loads from Settings.xml in the data
 * directory, with the real folder moved out of the way. The constructor moves any existing data
 * folder to a name with a unique suffix. Dispose deletes whatever the test wrote, then moves the
 * original folder back. Settings is shared static state, so each test begins with Initialize or
 * Load and does not rely on values left by another test.
 */
using System;
using System.IO;
using Telranor.Forms;
using Xunit;

namespace Telranor.Tests
{
    public class SettingsTests : IDisposable
    {
        // The settings file lies in Paths.GetDataDirectory(), under CommonApplicationData (/usr/share on Mono). Each test
        // starts without that folder: one already there is moved aside and put back afterwards.
        private readonly string _dataDirectory = Paths.GetDataDirectory();
        private readonly string _gdDirectory = Paths.GetGdAppDataDirectory();
        /// <summary>
        /// Field initializers run before the constructor body, so this records whether the folder
        /// existed before the test could create anything in it.
        /// </summary>
        private readonly bool _gdDirectoryExisted = Directory.Exists(Paths.GetGdAppDataDirectory());
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so a leftover from an earlier run
        /// cannot take the same name.
        /// </summary>
        private readonly string _movedDataDirectory = Paths.GetDataDirectory() + "." + Guid.NewGuid().ToString("N");

        public SettingsTests()
        {
            if (Directory.Exists(_dataDirectory))
            {
                Directory.Move(_dataDirectory, _movedDataDirectory);
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(_dataDirectory))
            {
                // This delete must come before the move back, because Directory.Move fails when
                // the destination already exists.
                Directory.Delete(_dataDirectory, true);
            }
            if (Directory.Exists(_movedDataDirectory))
            {
                Directory.Move(_movedDataDirectory, _dataDirectory);
            }
            else if (!_gdDirectoryExisted)
            {
                // This is reached only when no data folder was moved aside and the folder did not
                // exist before the test.
                Directory.Delete(_gdDirectory, true);
            }
        }

        [Fact]
        public void FirstStartWithoutDataFolderIsFirstRunAndSavesTheFile()
        {
            // No data folder exists at this point, so the test expects the settings to report a
            // first run.
            Settings.Initialize(new CommandArguments());

            Assert.EndsWith(Path.Combine("Forms", "Viewer"), _dataDirectory);
            Assert.True(Settings.IsFirstRun);
            // Save returns a success flag, and the test expects it to create both the missing
            // folder and the file.
            Assert.True(Settings.Save());
            Assert.True(File.Exists(Path.Combine(_dataDirectory, "Settings.xml")));
        }

        [Fact]
        public void ValuesSetByTheWindowsSurviveSaveAndLoad()
        {
            Settings.Initialize(new CommandArguments());
            Settings.CarepointMode = true;
            Settings.EnableUpdates = false;
            // Only DatabaseTypeToBeSaved is set here, yet after Load the value is read back
            // through DatabaseType.
            Settings.DatabaseTypeToBeSaved = DatabaseType.TelbeVo;
            Settings.TelbevoBaseUrl = "http://127.0.0.1:8080/";
            Settings.MaxRecentFormAgeInSeconds = 60;
            Settings.Hl7ExportPath = "/tmp/hl7";
            // The XML special characters check that the value survives escaping in the saved file.
            Settings.EditingPassword = "secret <&>";
            Settings.IsFirstRun = false;
            Settings.WindowLeft = 12.5;
            Settings.WindowIsMaximized = true;
            Assert.True(Settings.Save());

            // Load replaces the values held in memory with those in the file, so the asserts below
            // test the round trip.
            Settings.Load(new CommandArguments());

            Assert.True(Settings.CarepointMode);
            Assert.False(Settings.EnableUpdates);
            Assert.Equal(DatabaseType.TelbeVo, Settings.DatabaseType);
            Assert.Equal("http://127.0.0.1:8080/", Settings.TelbevoBaseUrl);
            Assert.Equal(60, Settings.MaxRecentFormAgeInSeconds);
            Assert.Equal("/tmp/hl7", Settings.Hl7ExportPath);
            Assert.Equal("secret <&>", Settings.EditingPassword);
            Assert.False(Settings.IsFirstRun);
            // 12.5 is exact in binary floating point, so a plain equality check on the double is
            // reliable.
            Assert.Equal(12.5, Settings.WindowLeft);
            Assert.True(Settings.WindowIsMaximized);
        }

        [Fact]
        public void CommandLineDatabaseChoiceTakesEffectButIsNotSaved()
        {
            var commandArguments = new CommandArguments { DatabaseType = DatabaseType.Firebird, MySqlIp = "127.0.0.2" };
            Settings.Initialize(commandArguments);
            Assert.Equal(DatabaseType.Firebird, Settings.DatabaseType);
            Assert.Equal("127.0.0.2", Settings.DatabaseServerIp);
            Assert.True(Settings.Save());

            Settings.Load(new CommandArguments());
            // Without arguments the defaults come back (MySql, localhost), which shows the
            // command-line values were not written to the file.
            Assert.Equal(DatabaseType.MySql, Settings.DatabaseType);
            Assert.Equal("localhost", Settings.DatabaseServerIp);

            Settings.Load(commandArguments);
            // The value to be saved is persisted even while a command-line override is in effect.
            Settings.DatabaseTypeToBeSaved = DatabaseType.TelbeVo;
            Assert.True(Settings.Save());
            Settings.Load(new CommandArguments());
            Assert.Equal(DatabaseType.TelbeVo, Settings.DatabaseType);
        }

        [Fact]
        public void DamagedSettingsFileGivesTheDefaults()
        {
            Directory.CreateDirectory(_dataDirectory);
            // The XML is cut off with unclosed elements, so the file cannot be parsed.
            File.WriteAllText(Path.Combine(_dataDirectory, "Settings.xml"), "<settings><max_recent_form_count>5");

            Settings.Initialize(new CommandArguments());

            // The 5 in the broken file is not applied, and the count keeps its default of 0.
            Assert.Equal(0, Settings.MaxRecentFormCount);
            Assert.True(Settings.IsFirstRun);
            Assert.True(Settings.Save());
        }
    }
}
