/*
 * Shows and edits the application's stored settings in a WPF dialog. On construction the window
 * has Settings load its values from the command arguments and copies each one into a control. Save
 * copies the controls back into Settings and writes them, and the window closes only if that write
 * succeeds. Clicking a database radio button also sets Settings.DatabaseTypeToBeSaved right away,
 * apart from the copy made on save. The browse buttons only fill their text boxes, and nothing
 * reaches Settings until save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NLog;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Telranor.Forms
{
    // SettingsWindow.xaml handling
    public partial class SettingsWindow : Window
    {
        // reference to the logger
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        public SettingsWindow(CommandArguments commandArguments)
        {
            // InitializeComponent has to run first, because it creates the named controls that
            // LoadSettings writes into.
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            LoadSettings(commandArguments);
        }


        private void LoadSettings(CommandArguments commandArguments)
        {
            // Settings is loaded from the command arguments before any control is filled, so the
            // controls show the values just loaded.
            Settings.Load(commandArguments);
            _carepointModeCheckBox.IsChecked = Settings.CarepointMode;
            _ensureFormViewerInstanceOpenedCheckBox.IsChecked = Settings.EnsureFormViewerInstanceIsOpened;
            _showInstantRecallButtonCheckBox.IsChecked = Settings.ShowInstantRecallButton;
            _enableUpdatesCheckBox.IsChecked = Settings.EnableUpdates;

            // set the database type
            if (Settings.DatabaseType == DatabaseType.MySql)
            {
                _mySqldatabaseTypeRadioButton.IsChecked = true;
            }
            else if (Settings.DatabaseType == DatabaseType.Firebird)
            {
                _firebirdDatabaseTypeRadioButton.IsChecked = true;
            }
            else if (Settings.DatabaseType == DatabaseType.TelbeVo)
            {
                _telbevoDatabaseTypeRadioButton.IsChecked = true;
            }

            _databaseServerIpTextBox.Text = Settings.DatabaseServerIp;
            _databasePathTextBox.Text = Settings.DatabasePath;
            _telbevoBaseUrlTextBox.Text = Settings.TelbevoBaseUrl;
            _telbevoApiKeyTextBox.Text = Settings.TelbevoApiKey;
            _enableRecentFormsCheckBox.IsChecked = Settings.EnableRecentForms;
            // The numeric settings are shown as plain text and are parsed back from text in
            // SaveSettings.
            _maxRecentFormAgeInSecondsTextBox.Text = Settings.MaxRecentFormAgeInSeconds.ToString();
            _maxRecentFormCountTextBox.Text = Settings.MaxRecentFormCount.ToString();
            _hl7ExportPathTextBox.Text = Settings.Hl7ExportPath;
            _printerConfigPathTextBox.Text = Settings.PrinterConfigPath;
            _settingsPasswordControl.Password = Settings.SettingsPassword;
            _editingPasswordControl.Password = Settings.EditingPassword;
            _keyValuePairsTextBox.Text = Settings.KeyValueString;
        }


        private bool SaveSettings()
        {
            // A checkbox state that is null or false is saved as false, and only true is saved as
            // true.
            Settings.CarepointMode = _carepointModeCheckBox.IsChecked == true;
            Settings.EnsureFormViewerInstanceIsOpened = _ensureFormViewerInstanceOpenedCheckBox.IsChecked == true;
            Settings.ShowInstantRecallButton = _showInstantRecallButtonCheckBox.IsChecked == true;
            Settings.EnableUpdates = _enableUpdatesCheckBox.IsChecked == true;

            // save the set database type
            if (_mySqldatabaseTypeRadioButton.IsChecked == true)
            {
                Settings.DatabaseType = DatabaseType.MySql;
            }
            else if (_firebirdDatabaseTypeRadioButton.IsChecked == true)
            {
                Settings.DatabaseType = DatabaseType.Firebird;
            }
            else if (_telbevoDatabaseTypeRadioButton.IsChecked == true)
            {
                Settings.DatabaseType = DatabaseType.TelbeVo;
            }

            Settings.DatabaseServerIp = _databaseServerIpTextBox.Text;
            Settings.DatabasePath = _databasePathTextBox.Text;
            Settings.TelbevoBaseUrl = _telbevoBaseUrlTextBox.Text;
            Settings.TelbevoApiKey = _telbevoApiKeyTextBox.Text;
            Settings.EnableRecentForms = _enableRecentFormsCheckBox.IsChecked == true;
            // The expression 2 * 60 * 60 gives 7200 seconds, which is two hours. It is passed to
            // Conversion.StringToInt along with the entered text.
            Settings.MaxRecentFormAgeInSeconds = Conversion.StringToInt(_maxRecentFormAgeInSecondsTextBox.Text, 2 * 60 * 60);
            Settings.MaxRecentFormCount = Conversion.StringToInt(_maxRecentFormCountTextBox.Text, 0);
            Settings.Hl7ExportPath = _hl7ExportPathTextBox.Text;
            Settings.PrinterConfigPath = _printerConfigPathTextBox.Text;
            Settings.SettingsPassword = _settingsPasswordControl.Password;
            Settings.EditingPassword = _editingPasswordControl.Password;
            Settings.KeyValueString = _keyValuePairsTextBox.Text;
            // The result of Settings.Save decides whether the save button closes the window or
            // shows an error.
            return Settings.Save();
        }


        private void _databasePathBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // A save dialog is used here only to pick a file. With CheckFileExists set to true and
            // OverwritePrompt set to false, it returns an existing .gdb file without asking to
            // overwrite it.
            var databasePathFileChooser = new SaveFileDialog();
            databasePathFileChooser.DefaultExt = ".gdb";
            databasePathFileChooser.Filter = "Database Files (.gdb)|*.gdb";
            databasePathFileChooser.FileName = "CAREpoint.gdb";
            databasePathFileChooser.CheckFileExists = true;
            databasePathFileChooser.OverwritePrompt = false;


            // ShowDialog returns a nullable bool. The path is copied into the text box only when
            // it returns true.
            if ((bool)databasePathFileChooser.ShowDialog(this))
            {
                _databasePathTextBox.Text = databasePathFileChooser.FileName;
            }
        }


        private void _saveButton_Click(object sender, RoutedEventArgs e)
        {
            // If saving fails, the window stays open so the entered values are not lost.
            if (SaveSettings())
            {
                Close();
            }
            else
            {
                MessageBox.Show("Error saving settings", "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void _cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing here leaves the Settings values from the controls unchanged, but a
            // DatabaseTypeToBeSaved already set by a radio button click is not reset.
            Close();
        }


        private void _hl7ExportPathBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms folder dialog is disposed when the using block ends, and browsing
            // starts from My Computer.
            using (var exportPathFolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                exportPathFolderBrowserDialog.Description = "HL7 Export Directory";
                exportPathFolderBrowserDialog.ShowNewFolderButton = true;
                exportPathFolderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                if (exportPathFolderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _hl7ExportPathTextBox.Text = exportPathFolderBrowserDialog.SelectedPath;
                }
            }
        }


        private void _printerConfigPathBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // This works like the database browse button, but it picks an existing .xml printer
            // config file.
            var printerConfigPathFileChooser = new SaveFileDialog();
            printerConfigPathFileChooser.DefaultExt = ".xml";
            printerConfigPathFileChooser.Filter = "Printer Config Files (.xml)|*.xml";
            printerConfigPathFileChooser.FileName = "CPConfig.xml";
            printerConfigPathFileChooser.CheckFileExists = true;
            printerConfigPathFileChooser.OverwritePrompt = false;
            if ((bool)printerConfigPathFileChooser.ShowDialog(this))
            {
                _printerConfigPathTextBox.Text = printerConfigPathFileChooser.FileName;
            }
        }


        private void _mySqlDatabaseTypeRadioButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetDatabaseToBeSaved(DatabaseType.MySql);
        }


        private void _firebirdDatabaseTypeRadioButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetDatabaseToBeSaved(DatabaseType.Firebird);
        }


        private void _telbevoDatabaseTypeRadioButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetDatabaseToBeSaved(DatabaseType.TelbeVo);
        }


        /// <summary>
        /// All three radio button handlers call this method, so every click is logged and stored in
        /// Settings.DatabaseTypeToBeSaved right away, without waiting for save.
        /// </summary>
        private void SetDatabaseToBeSaved(DatabaseType databaseType)
        {
            _logger.Info("Setting DatabaseTypeToBeSaved to " + databaseType.ToString());
            Settings.DatabaseTypeToBeSaved = databaseType;
        }
    }
}
