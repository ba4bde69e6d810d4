/*
 * Main WPF window of a form viewer that either runs as an interactive editor or carries out one
 * command-line action and then exits. The constructor builds the editor-bound Info.Manager and
 * picks a database backend from Settings. The Loaded handler then runs ExecuteCommandArguments,
 * and a true result shuts the application down with exit code 0, or 1 after an exception. Routed
 * command handlers open, save, print, lock and export the form, mostly through _infoManager. They
 * share the _isFormOpened, _isFormDirty and _isFormOpenedFromDatabase flags, which decide whether
 * saving prompts, writes a file, writes the database or both. A Win32 hook adds a Settings item to
 * the system menu and opens file paths received in WM_COPYDATA messages.
 */
using Telranor.Forms.Telbevo;
using Telranor.Forms.Info;
using Telranor.Forms.Update;
using Telranor.Forms.Utilities;
using Telranor.Printing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;

namespace Telranor.Forms
{
    /// <summary>
    /// Interaction logic for MainViewerWindow.xaml
    /// </summary>
    public partial class MainViewerWindow : Window
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        private Info.Manager _infoManager;
        private Update.Manager _updateManager;
        private PrintManager _printManager;
        /// <summary>
        /// Stays null until InitializeDatabase runs with a non-empty path, so it is null for
        /// ExportToPdf and when Settings.DatabaseType yields no location;
        /// OpenRecentFileCommand_CanExecute and OpenFormBySaveEventGuid guard against that.
        /// </summary>
        private IDatabaseManager _databaseManager;
        private readonly ServiceProvider _serviceProvider;
        /// <summary>
        /// Location of the last backend whose Initialize returned true; InitializeDatabase returns
        /// early when asked for this same location, so a command-line DatabasePath equal to the
        /// settings one does not rebuild the manager.
        /// </summary>
        private string _currentDatabasePath = "";
        private CommandArguments _commandArguments;

        /// <summary>
        /// Set by MainWindow_KeyDown; once true, MainWindow_Closing no longer turns a close into a
        /// minimize in CarepointMode.
        /// </summary>
        private bool _wasAltF4Pressed;
        private bool _skipCloseConfirmation;
        /// <summary>
        /// Mirrors the last value reported through OnFormIsDirty by either the info manager or the
        /// editor; it drives the save prompt and whether a save creates a new save event.
        /// </summary>
        private bool _isFormDirty;
        /// <summary>
        /// Set when a command-line Print names printer ids; PrinterLibrary prints in the
        /// background, so the window closes from the PrintQueDone status handler rather than right
        /// after ExecuteCommandArguments returns.
        /// </summary>
        private bool _closeWindowAfterPrinting;
        private bool _isFormOpened;
        /// <summary>
        /// True only after a successful database load; while set, SaveForm writes to the database
        /// alone and skips the file.
        /// </summary>
        private bool _isFormOpenedFromDatabase;
        private LoadingStatusWindow _loadingStatusWindow;
        /// <summary>
        /// Set just before OpenNewFormViewerMinimized starts another process, so the next
        /// Deactivated event calls Activate once and this window keeps focus.
        /// </summary>
        private bool _ignoreNextDeactivatedEvent;
        private PrinterLibrary _printerLibrary;
        private PrintStatusWindow _printStatusWindow;

        /// <summary>
        /// Together with _hasUserEnteredPasswordRecently this gives a three-minute window in which
        /// the settings password is not asked again.
        /// </summary>
        private DispatcherTimer _passwordTimer;
        private bool _hasUserEnteredPasswordRecently;
        /// <summary>
        /// Clears the status bar text after the delay passed to SetStatus; one timer serves every
        /// status message.
        /// </summary>
        private DispatcherTimer _savedStatusTimer;

        /// <summary>
        /// Win32 values used by HandleSystemMenu to insert menu items and by WndProc to recognise
        /// system commands.
        /// </summary>
        public const Int32 WM_SYSCOMMAND = 0x112;
        public const Int32 MF_SEPARATOR = 0x800;
        public const Int32 MF_BYPOSITION = 0x400;
        public const Int32 MF_STRING = 0x0;

        /// <summary>
        /// Command ID of the inserted "Settings..." menu item; it is below 0xF000, so WndProc
        /// compares it without masking.
        /// </summary>
        public const Int32 _SettingsSysMenuID = 1000;
        private const int SC_RESTORE = 0xF120;
        /// <summary>
        /// Set when the window starts minimized but was saved maximized; the first SC_RESTORE or
        /// WM_COPYDATA open consumes it so the window comes back maximized instead of at normal
        /// size.
        /// </summary>
        private bool _maximizeOnNextRestoreEvent;

        public MainViewerWindow(ServiceProvider serviceProvider, CommandArguments commandArguments)
        {
            _logger.Debug("Entered MainViewer constructor.");

            DataContext = this;

            _serviceProvider = serviceProvider;
            _commandArguments = commandArguments;

            // The three headless actions start minimized; LoadWindowPosition and
            // SaveWindowPosition skip the same three, so running them neither moves the window nor
            // changes the saved position. ExportToPdf is not among them.
            if (_commandArguments.Action == CommandAction.Print || _commandArguments.Action == CommandAction.SaveToFileFromDatabase ||
                _commandArguments.Action == CommandAction.SaveToDatabaseFromFile)
            {
                WindowState = WindowState.Minimized;
            }

            Settings.CommandArgKeyValueString = _commandArguments.KeyValueString;

            _logger.Debug("Initializing Component...");
            // Must run before anything below touches the named controls; _formEditor._form is
            // passed to Info.Manager a few lines later.
            InitializeComponent();

            _logger.Debug("Initializing CursorHelper...");
            CursorHelper.Initialize();

            if (Settings.IsFirstRun)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // The command-line action runs from Loaded, not from the constructor, so the window
            // and its controls exist when files are opened or printed.
            Loaded += ViewerWindow_LoadedAsync;

            KeyDown += MainWindow_KeyDown;
            Closing += MainWindow_Closing;

            _logger.Debug("Creating directories...");
            // Runs after _commandArguments is assigned, because DeleteOldFiles reads it to spare
            // the file a Print action is about to use.
            CreateDirectories();

            _logger.Debug("Creating PrintManager()...");
            _printManager = new PrintManager();

            _logger.Debug("Creating InfoManager()...");
            // _databaseManager is still null at this point; InitializeDatabase later assigns the
            // built backend to _infoManager._database, which is why the info manager has to exist
            // before the database is set up.
            _infoManager = new Info.Manager(_formEditor._form, _databaseManager);
            // The info manager and the editor report through the same handler, so _isFormDirty
            // holds whichever of them reported last.
            _infoManager.OnFormIsDirty += OnFormIsDirty;
            _formEditor.OnFormIsDirty += OnFormIsDirty;
            // Completes the asynchronous load that OpenFormByIdOrGuid starts.
            _infoManager.FinishedLoadingDatabase += _infoManager_FinishedLoadingDatabase;

            if (_commandArguments.Action != CommandAction.ExportToPdf)
            {
                _logger.Debug("Initializing Database...");

                string databasePath;
                // Each backend takes a different kind of location: the server IP for MySql, a file
                // path for Firebird and a base URL for TelbeVo. Any other type yields null, which
                // InitializeDatabase treats as nothing to do.
                switch (Settings.DatabaseType)
                {
                    case DatabaseType.MySql:
                        databasePath = Settings.DatabaseServerIp;
                        break;
                    case DatabaseType.Firebird:
                        databasePath = Settings.DatabasePath;
                        break;
                    case DatabaseType.TelbeVo:
                        databasePath = Settings.TelbevoBaseUrl;
                        break;
                    default:
                        databasePath = null;
                        break;
                }

                InitializeDatabase(databasePath);

                _logger.Debug("Initialized database.");
            }

            // Applied in this order, so when both modes are on, the e-Bridge labels win: the save
            // text becomes "Attach & Close" because HandleEbridgeMode assigns it, replacing the "
            // & Close" suffix that HandleCarepointMode appended.
            HandleCarepointMode();
            HandleEbridgeMode();

            _logger.Debug("Exiting MainViewerWindow constructor.");

            Deactivated += MainViewerWindow_Deactivated;
        }

        private async void ViewerWindow_LoadedAsync(object sender, RoutedEventArgs e)
        {
            _logger.Debug("Entered ViewerWindow_Loaded.");

            if (_commandArguments.Action != CommandAction.Print && _commandArguments.Action != CommandAction.SaveToFileFromDatabase &&
                _commandArguments.Action != CommandAction.SaveToDatabaseFromFile)
            {
                LoadWindowPosition();
            }

            _logger.Debug($"Setting zoom to {Settings.DefaultZoomPercentage}%...");
            if (Settings.DefaultZoomPercentage != 100)
            {
                _formEditor?.ZoomPercentage(Settings.DefaultZoomPercentage);
            }

            // exitCode stays 0 when the action completes; any exception from
            // ExecuteCommandArguments, including the one SaveToPdf rethrows, closes the window
            // with exit code 1.
            int exitCode = 0;
            bool closeWindow;
            try
            {
                _logger.Debug("Executing command arguments...");
                closeWindow = await ExecuteCommandArguments(_commandArguments);
                _logger.Debug("Finished executing command arguments.");
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error executing command line!", ex);
                closeWindow = true;
                exitCode = 1;
            }

            if (closeWindow)
            {
                // The input file is removed after a closing action whether it succeeded or threw.
                if (_commandArguments.DeleteFile)
                {
                    Files.TryDeleteFile(_commandArguments.FilePath);
                }
                // The early return skips update checks, cache upload and system menu setup, which
                // only matter for an interactive session.
                CloseWindow(exitCode);
                return;
            }

            if (_commandArguments.Action != CommandAction.ExportToPdf)
            {
                _logger.Debug("Uploading cached files to database...");
                _infoManager.UploadCacheFilesToDatabase();
            }

            if (Settings.EnableUpdates)
            {
                _logger.Debug("Initializing Updates...");
                _updateManager = new Update.Manager();
                _updateManager.Initialize();
                _logger.Debug("Finished initializing updates.");
            }

            _logger.Debug("Handing system menu...");
            // Runs here because Handle is a real window handle only once the window has been
            // shown.
            HandleSystemMenu();

            if (_commandArguments.EbridgeMode)
            {
                // Closes the external "Loading Form" prompt only after the form has been opened by
                // ExecuteCommandArguments.
                CloseEbridgeLoadingFormPrompt();
            }

            _logger.Debug("Exiting ViewerWindow_Loaded.");
        }

        private void CloseEbridgeLoadingFormPrompt()
        {
            // Looks up a top-level window by its exact caption; when none is found nothing is
            // sent.
            IntPtr handle = NativeMethods.FindWindowByCaption(IntPtr.Zero, "Loading Form");
            if (handle != IntPtr.Zero)
            {
                // Message 0x0010 goes to the found window with both parameters zero, and the call
                // waits until that window has processed it.
                NativeMethods.SendMessage(handle, 0x0010, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private void CloseWindow(int exitCode)
        {
            // Shutdown hands exitCode to the process, so a calling script sees 1 when the
            // command-line action threw.
            Application.Current.Shutdown(exitCode);
            this.Close();
        }

        private void HandleCarepointMode()
        {
            _logger.Debug("Handling CAREpoint mode...");

            // The labels gain " & Close" because in this mode SaveFileCommand_Executed and the
            // PrintQueDone handler close the window after a successful save or print.
            if (Settings.CarepointMode)
            {
                _menuBar.Visibility = Visibility.Hidden;
                DockPanel.SetDock(_toolbarTray, Dock.Left);
                _toolbarTray.Orientation = Orientation.Vertical;
                _openButton.Visibility = Visibility.Hidden;
                // The recent-forms button stays only for TelbeVo, the one backend for which
                // OpenRecentFileCommand_CanExecute can be true.
                if (Settings.DatabaseType != DatabaseType.TelbeVo)
                {
                    _openRecentButton.Visibility = Visibility.Hidden;
                }
                _saveButton.ToolTip = "Save & Close... (Ctrl+S)";
                _saveButtonTextBlock.Text += " & Close";
                _closeButtonTextBlock.Text = "Close Form";
                _printButtonTextBlock.Text += " & Close";
                _printButton.ToolTip = "Print/Forward & Close... (Ctrl+P)";
                _statusBar.Visibility = Visibility.Hidden;
                _instantRecall.Visibility = Settings.ShowInstantRecallButton ? Visibility.Visible : Visibility.Collapsed;
                _instantRecallSeparator.Visibility = Settings.ShowInstantRecallButton ? Visibility.Visible : Visibility.Collapsed;
            }

            // Runs in every mode: without the file at DEFAULT_CP_CONFIG_PATH, the print label and
            // tooltip go back to plain "Print", undoing the " & Close" text set above.
            if (!File.Exists(Settings.DEFAULT_CP_CONFIG_PATH))
            {
                _printButtonTextBlock.Text = "Print";
                _printButton.ToolTip = "Print... (Ctrl+P)";
            }

            if (String.IsNullOrEmpty(Settings.Hl7ExportPath))
            {
                _hl7ExportButton.IsEnabled = false;
            }
        }

        private void HandleEbridgeMode()
        {
            _logger.Debug("Handling e-Bridge mode...");

            // Leaves the save button as the only action; with a SaveDirectory argument,
            // SaveFormToFile writes there without prompting.
            if (_commandArguments.EbridgeMode)
            {
                _menuBar.Visibility = Visibility.Hidden;
                DockPanel.SetDock(_toolbarTray, Dock.Left);
                _toolbarTray.Orientation = Orientation.Vertical;
                _openButton.Visibility = Visibility.Hidden;
                _openSeparator.Visibility = Visibility.Hidden;
                _saveButton.ToolTip = "Attach & Close (Ctrl+S)";
                _saveButtonTextBlock.Text = "Attach & Close";
                _closeButton.Visibility = Visibility.Hidden;
                _closeSeparator.Visibility = Visibility.Hidden;
                _printButton.Visibility = Visibility.Hidden;
                _printSeparator.Visibility = Visibility.Hidden;
                _statusBar.Visibility = Visibility.Hidden;
                _instantRecall.Visibility = Visibility.Hidden;
                _instantRecallSeparator.Visibility = Visibility.Hidden;
                _hl7ExportButton.Visibility = Visibility.Hidden;
                _hl7Separator.Visibility = Visibility.Hidden;

                // A relative pack URI into the FormViewer assembly's resources replaces the save
                // icon.
                _saveButtonImage.Source = new BitmapImage(new Uri("/FormViewer;component/Resources/Images/attachment_128x128.png", UriKind.Relative));
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel means the user chose Cancel or chose Yes and the save failed; either way the
            // window stays open.
            if (AskUserToSaveForm() == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
            }
            else
            {
                if (_commandArguments.Action != CommandAction.SaveToFileFromDatabase && _commandArguments.Action != CommandAction.Print &&
                    _commandArguments.Action != CommandAction.SaveToDatabaseFromFile)
                {
                    SaveWindowPosition();

                    // With EnsureFormViewerInstanceIsOpened and CarepointMode, closing the last
                    // viewer (no other process whose main window is titled exactly "Form Viewer",
                    // no process found by IsWyUpdateRunning, no Alt+F4) only closes the form and
                    // minimizes, so one viewer keeps running. Alt+F4 forces a real close.
                    if (Settings.EnsureFormViewerInstanceIsOpened && !_wasAltF4Pressed && Settings.CarepointMode && !AnotherWindowExists("Form Viewer") &&
                        !IsWyUpdateRunning())
                    {
                        WindowState = WindowState.Minimized;
                        // No second prompt: AskUserToSaveForm has already run at the top of this
                        // handler.
                        CloseFormFile(false);
                        e.Cancel = true;
                    }
                }

                // Saves Settings even when the close became a minimize, so the window position
                // stored above is kept.
                Settings.Save();
            }

            if (!e.Cancel)
            {
                // Logged only when the window really closes, not when the close was cancelled or
                // turned into a minimize.
                _logger.Log(LogLevel.Info, "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx Form Viewer (PID:" + Process.GetCurrentProcess().Id +
                                           ") closing xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            }
        }

        private void LoadWindowPosition()
        {
            // On a first run the XAML size and the CenterScreen placement set in the constructor
            // stay in effect.
            if (!Settings.IsFirstRun)
            {
                Left = Settings.WindowLeft;
                Top = Settings.WindowTop;
                Width = Settings.WindowWidth;
                Height = Settings.WindowHeight;
                // A window cannot be both minimized and maximized, so the saved maximized state is
                // kept in _maximizeOnNextRestoreEvent for WndProc to apply on the first restore.
                if (_commandArguments.StartMinimized)
                {
                    WindowState = WindowState.Minimized;
                    if (Settings.WindowIsMaximized)
                    {
                        _logger.Debug("Setting window to maximize on next restore event");
                        _maximizeOnNextRestoreEvent = true;
                    }
                }
                else if (Settings.WindowIsMaximized)
                {
                    WindowState = WindowState.Maximized;
                }

                _logger.Debug(
                    $"Loading window position: Left={Settings.WindowLeft}, Top={Settings.WindowTop}, Width={Settings.WindowWidth}, Height={Settings.WindowHeight}, Maximized={Settings.WindowIsMaximized}, State={WindowState}");
            }
        }

        private void SaveWindowPosition()
        {
            // A minimized window's bounds would overwrite the last usable position, so nothing is
            // saved.
            if (WindowState == WindowState.Minimized)
            {
                _logger.Debug(
                    $"NOT saving window position because it's minimized: Left={Settings.WindowLeft}, Top={Settings.WindowTop}, Width={Settings.WindowWidth}, Height={Settings.WindowHeight}, Maximized={Settings.WindowIsMaximized}, State={WindowState}");
                return;
            }

            // Guards against storing a collapsed size: a 150 by 600 window is not saved, while 200
            // by 200 is.
            if (Width < 200 || Height < 200)
            {
                _logger.Debug(
                    $"NOT saving window position because it's size appears to small: Left={Settings.WindowLeft}, Top={Settings.WindowTop}, Width={Settings.WindowWidth}, Height={Settings.WindowHeight}, Maximized={Settings.WindowIsMaximized}, State={WindowState}");
                return;
            }

            Settings.WindowLeft = Left;
            Settings.WindowTop = Top;
            Settings.WindowWidth = Width;
            Settings.WindowHeight = Height;
            Settings.WindowIsMaximized = WindowState == WindowState.Maximized;
            // IsFirstRun is cleared only here, so until a position has actually been saved, later
            // starts keep centering the window.
            Settings.IsFirstRun = false;
            _logger.Debug(
                $"Saving window position: Left={Settings.WindowLeft}, Top={Settings.WindowTop}, Width={Settings.WindowWidth}, Height={Settings.WindowHeight}, Maximized={Settings.WindowIsMaximized}, CurrentState={WindowState}");
        }

        private void OnFormIsDirty(bool isDirty)
        {
            _isFormDirty = isDirty;
        }

        private MessageBoxResult AskUserToSaveForm()
        {
            MessageBoxResult messageBoxResult;
            // A clean form returns No without showing a dialog; for a dirty one, Yes whose save
            // fails becomes Cancel so callers abort just as if the user had cancelled.
            if (_isFormDirty)
            {
                messageBoxResult = MessageBox.Show("Save changes made to the current form?", "Form Viewer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (messageBoxResult == MessageBoxResult.Yes && !SaveForm())
                {
                    messageBoxResult = MessageBoxResult.Cancel;
                }
            }
            else
            {
                messageBoxResult = MessageBoxResult.No;
            }

            return messageBoxResult;
        }

        private bool IsWyUpdateRunning()
        {
            // Any running process with that name counts, whoever started it.
            if (Process.GetProcessesByName("wyUpdate").Length > 0)
            {
                return true;
            }

            return false;
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+F4 reaches WPF as a system key, so the key is read from SystemKey; the modifiers
            // must be exactly Alt, so Ctrl+Alt+F4 does not set the flag.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.F4)
            {
                _wasAltF4Pressed = true;
                _logger.Log(LogLevel.Info, "Alt+F4 was pressed");
            }
        }

        private async void InitializeDatabase(string databasePath)
        {
            // A null or empty location, or one equal to the backend already initialized, keeps the
            // current manager.
            if (String.IsNullOrEmpty(databasePath) || databasePath == _currentDatabasePath)
            {
                return;
            }

            if (Settings.DatabaseType == DatabaseType.Firebird)
            {
                _databaseManager = new FirebirdDatabaseManager();
            }
            else if (Settings.DatabaseType == DatabaseType.TelbeVo)
            {
                // The TelbeVo backend takes the HTTP client factory registered in the service
                // provider plus the API key from Settings.
                _databaseManager = new TelbevoDatabaseManager(_serviceProvider.GetService<IHttpClientFactory>(), Settings.TelbevoApiKey);
            }
            else
            {
                _databaseManager = new MySqlDatabaseManager();
            }

            // _currentDatabasePath changes only when Initialize succeeds, so a failed location is
            // tried again on the next call; the new manager is handed to the info manager either
            // way.
            if (_databaseManager.Initialize(databasePath))
            {
                _currentDatabasePath = databasePath;
            }

            _infoManager._database = _databaseManager;
        }

        private async Task<bool> ExecuteCommandArguments(CommandArguments commandArguments)
        {
            bool closeWindow = false;

            // Undefined means a plain interactive start, so the window stays open.
            if (commandArguments.Action == CommandAction.Undefined)
            {
                return false;
            }

            // A DatabasePath argument replaces the backend built from Settings, and for
            // ExportToPdf it is the only backend set up.
            if (!String.IsNullOrEmpty(commandArguments.DatabasePath))
            {
                InitializeDatabase(commandArguments.DatabasePath);
            }

            // The first source present wins, in the order FilePath, FormGuid, FormId,
            // SaveEventGuid; for example, with both a FilePath and a FormGuid only the file opens.
            // Open always leaves the window open.
            if (commandArguments.Action == CommandAction.Open)
            {
                if (!String.IsNullOrEmpty(commandArguments.FilePath))
                {
                    OpenFile(commandArguments.FilePath, true);
                }
                else if (!String.IsNullOrEmpty(commandArguments.FormGuid))
                {
                    OpenFormByIdOrGuid(commandArguments.FormGuid);
                }
                else if (commandArguments.FormId != null)
                {
                    OpenFormByIdOrGuid(commandArguments.FormId.Value);
                }
                else if (!String.IsNullOrEmpty(commandArguments.SaveEventGuid))
                {
                    OpenFormBySaveEventGuid(commandArguments.SaveEventGuid);
                }

                // Database loads finish later, so _infoManager_FinishedLoadingDatabase calls
                // UpdateEditingMode again once the form is in place.
                UpdateEditingMode();
            }
            else if (commandArguments.Action == CommandAction.SaveToFileFromDatabase)
            {
                // Both a GUID and a path are needed; if either is missing closeWindow stays false
                // and the minimized window remains open.
                if (!String.IsNullOrEmpty(commandArguments.FormGuid) && !String.IsNullOrEmpty(commandArguments.FilePath))
                {
                    SaveFormByGuid(commandArguments.FormGuid, commandArguments.FilePath);

                    closeWindow = true;
                }
            }
            else if (commandArguments.Action == CommandAction.Print)
            {
                // The file is opened without checking the result, and printing goes ahead on
                // whatever form is loaded.
                OpenFile(commandArguments.FilePath);

                // Printer ids go through PrinterLibrary, and the window closes when the queue
                // reports done; without ids the window closes as soon as the PrintManager call
                // returns.
                if (commandArguments.GdPrinterIds != null)
                {
                    Print(GdPrinterIdsToGdPrinters(commandArguments.GdPrinterIds));
                    _closeWindowAfterPrinting = true;
                }
                else
                {
                    _printManager.Print(_formEditor._form, commandArguments.PrinterName, commandArguments.PrinterServer);

                    closeWindow = true;
                }
            }
            else if (commandArguments.Action == CommandAction.ExportToPdf)
            {
                // closeWindow is set before the await, and any exception from the export still
                // reaches the caller's catch, which closes with exit code 1.
                closeWindow = true;
                await WriteSilentlyToPdf();
            }
            // The form is written to the database, without a new save event, only when the file
            // opened; the window closes either way.
            if (commandArguments.Action == CommandAction.SaveToDatabaseFromFile)
            {
                if (OpenFile(commandArguments.FilePath, false))
                {
                    SaveFormToDatabase(false);
                }

                closeWindow = true;
            }

            return closeWindow;
        }

        private void UpdateEditingMode()
        {
            // Locked locks only when an editing password is set, while AlwaysLocked locks
            // regardless; for example, Locked with an empty EditingPassword opens unlocked. The
            // unlock button's visibility doubles as the lock flag that SaveForm,
            // SaveFileAsCommand_Executed and Print check.
            if ((_commandArguments.EditMode == EditMode.Locked && !String.IsNullOrEmpty(Settings.EditingPassword)) || _commandArguments.EditMode == EditMode.AlwaysLocked)
            {
                _unlockEditingButton.Visibility = Visibility.Visible;
                _formEditor.LockEditing(true);
            }
            else
            {
                _unlockEditingButton.Visibility = Visibility.Hidden;
                _formEditor.LockEditing(false);
            }
        }

        private void CreateDirectories()
        {
            string dataDirectoryPath = Paths.GetDataDirectory();
            string tempDirectoryPath = Paths.GetTempDirectory();
            string cacheDirectoryPath = Paths.GetCacheDirectory();

            Directory.CreateDirectory(dataDirectoryPath);

            // Old temp files are pruned before the directory is ensured; any error from the
            // pruning is ignored, so start-up continues.
            if (Directory.Exists(tempDirectoryPath))
            {
                try
                {
                    // Age is measured from creation time: a file created 11 minutes ago is
                    // deleted, one created 9 minutes ago is kept.
                    DeleteOldFiles(tempDirectoryPath, TimeSpan.FromMinutes(10));
                }
                catch (Exception)
                {
                    // do nothing
                }
            }
            Directory.CreateDirectory(tempDirectoryPath);

            Directory.CreateDirectory(cacheDirectoryPath);
        }

        private bool OnlyOneInstanceOfViewerExists()
        {
            int count = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count();
            if (count == 0)
            {
                return true;
            }
            return false;
        }

        private int GetInstanceCount()
        {
            // Counts running processes named after the entry assembly's file name, including this
            // one.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count();
        }

        private void DeleteOldFiles(string directoryPath, TimeSpan timeToKeepFiles)
        {
            DirectoryInfo directory = new DirectoryInfo(directoryPath);
            // Only files directly in the directory are checked; each has its own try, so one
            // locked file does not stop the rest.
            foreach (FileInfo fi in directory.GetFiles())
            {
                try
                {
                    DateTime creationTime = File.GetCreationTime(fi.FullName);
                    _logger.Info($"Temp file ({fi.FullName}) was created on: {creationTime}");

                    DateTime lastWriteTime = File.GetLastWriteTime(fi.FullName);
                    _logger.Info($"Temp file ({fi.FullName}) was modified on: {lastWriteTime}");

                    // The file a Print action is about to open may sit in the temp directory, so
                    // it is kept whatever its age.
                    if (_commandArguments.Action == CommandAction.Print && _commandArguments.FilePath == fi.FullName)
                    {
                        _logger.Info("Skipping deleting temp file, because it's being printed: " + fi.FullName);
                        continue;
                    }

                    if (DateTime.Now - creationTime > timeToKeepFiles)
                    {
                        _logger.Info("Deleting temp file: " + fi.FullName);
                        fi.Delete();
                    }
                    else
                    {
                        _logger.Info("Skipping deleting temp file, because it's not old enough yet: " + fi.FullName + "...");
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Error deleting temp file: " + fi.FullName, ex);
                }
            }
        }

        private void ClearDirectory(string path)
        {
            DirectoryInfo di = new DirectoryInfo(path);

            // Deletes top-level files first, then each subdirectory recursively; failures are
            // logged and skipped, and the directory itself remains.
            foreach (FileInfo file in di.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, "Error deleting file inside directory:\n{0}", ex.Message);
                }
            }
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                try
                {
                    dir.Delete(true);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, "Error deleting directory inside directory:\n{0}", ex.Message);
                }
            }
        }

        #region Open File Command

        private void OpenFileCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Opening arbitrary files is blocked in CarepointMode, where forms arrive through the
            // command line or WM_COPYDATA.
            e.CanExecute = !Settings.CarepointMode;
        }

        private void OpenFileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (AskUserToSaveForm() != MessageBoxResult.Cancel)
            {
                string filePath = _infoManager.GetNameOfFileToOpen();
                // A null or empty name opens nothing, and the current form stays loaded.
                if (!String.IsNullOrEmpty(filePath))
                {
                    OpenFile(filePath);
                }
            }
        }

        private bool OpenFile(string path, bool ensureEmptyFormViewerInstanceIsOpened = false)
        {
            _logger.Debug("Opening file...");

            // Cleared before the attempt, so after any file open, successful or not, SaveForm no
            // longer treats the form as database-only.
            _isFormOpenedFromDatabase = false;
            if (_infoManager.OpenFile(path))
            {
                // Each successful file open also stores the form's template in the database
                // through the info manager.
                _infoManager.SaveTemplateToDatabase();
                _isFormOpened = true;
                SetWindowTitle();
                _filePathTextBlock.Text = path;
                SetStatus("Form Opened", 3);
                _logger.Debug("Opened file.");

                // Only callers passing true (the Open action and WM_COPYDATA) can start a spare
                // minimized viewer, and only when no other process has a main window titled
                // exactly "Form Viewer".
                if (ensureEmptyFormViewerInstanceIsOpened && Settings.EnsureFormViewerInstanceIsOpened && !AnotherWindowExists("Form Viewer"))
                {
                    OpenNewFormViewerMinimized();
                }

                return true;
            }

            return false;
        }

        private void OpenFormByIdOrGuid(object formIdOrGuid)
        {
            // Takes either a string GUID or an integer id; loading runs asynchronously and ends in
            // _infoManager_FinishedLoadingDatabase, while the status window shows progress
            // meanwhile.
            _infoManager.StartLoadingFormFromDatabaseByIdOrGuid(formIdOrGuid);

            UpdateLoadingStatusWindow(LoadingStatusWindow.Status.Loading);
        }

        private void _infoManager_FinishedLoadingDatabase(bool success)
        {
            // Flags and editing mode change only on success; a failed load just switches the
            // status window to the error state.
            if (success)
            {
                UpdateLoadingStatusWindow(LoadingStatusWindow.Status.LoadSuccess);
                _isFormOpened = true;
                _isFormOpenedFromDatabase = true;
                SetWindowTitle();
                UpdateEditingMode();
            }
            else
            {
                UpdateLoadingStatusWindow(LoadingStatusWindow.Status.LoadError);
            }
        }

        private void UpdateLoadingStatusWindow(LoadingStatusWindow.Status status)
        {
            // One status window is reused across loads and recreated only after it has been
            // closed.
            if (_loadingStatusWindow == null || _loadingStatusWindow.IsClosed)
            {
                _loadingStatusWindow = new LoadingStatusWindow();
                _loadingStatusWindow.Owner = this;
                _loadingStatusWindow.Show();
            }

            _loadingStatusWindow.SetStatus(status);
        }

        private void SetWindowTitle()
        {
            // With a form named Consent the title becomes "Form Viewer - Consent"; such a window
            // no longer matches the exact title AnotherWindowExists looks for, so only a viewer
            // without a form counts as an existing spare instance.
            Title = "Form Viewer";
            string formName = _infoManager?._formInfo?.Template?.FormName;
            if (!string.IsNullOrEmpty(formName))
            {
                Title += " - " + formName;
            }
        }

        private void SaveFormByGuid(string guid, string path)
        {
            // Loads synchronously; the file is saved under the GUID, without a prompt when a path
            // is given and without creating a save event.
            if (_infoManager.LoadFormFromDatabase(guid))
            {
                _isFormOpened = true;
                _infoManager.SaveFile(guid, !string.IsNullOrEmpty(path), false, path);
                _skipCloseConfirmation = true;
            }
        }

        private void OpenFormBySaveEventGuid(string saveEventGuid)
        {
            // With no database manager a null id is passed on, and the info manager decides what
            // happens with it.
            OpenFormByIdOrGuid(_databaseManager?.GetFormGuidFromSaveEventGuid(saveEventGuid));
        }

        #endregion Open File Command

        #region Open Recent File Command

        private void OpenRecentFileCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Recent forms need a database manager, the TelbeVo backend and EnableRecentForms all
            // at once.
            e.CanExecute = _databaseManager != null && Settings.DatabaseType == DatabaseType.TelbeVo && Settings.EnableRecentForms;
        }

        private async void OpenRecentFileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (AskUserToSaveForm() == MessageBoxResult.Cancel)
            {
                return;
            }

            try
            {
                // Lists forms no older than MaxRecentFormAgeInSeconds; the chosen form is
                // downloaded to a local file and opened as a file, so it counts as file-opened,
                // not database-opened. Any exception from listing or downloading is shown in a
                // message box.
                List<FormInfo> formInfos = await _databaseManager.GetFormInfos(Settings.MaxRecentFormAgeInSeconds);
                RecentFormsWindow recentFormsWindow = new RecentFormsWindow(formInfos);
                recentFormsWindow.Owner = this;
                recentFormsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (recentFormsWindow.ShowDialog() == true && recentFormsWindow.SelectedForm != null)
                {
                    string filePath = await _databaseManager.DownloadFormFile(recentFormsWindow.SelectedForm.Id);
                    if (!String.IsNullOrEmpty(filePath))
                    {
                        OpenFile(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading recent forms: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion Open Recent File Command

        #region Close File Command

        private void CloseFileCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _isFormOpened;
        }

        private void CloseFileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CloseFormFile();
        }

        private void CloseFormFile(bool askUserToSaveForm = true)
        {
            // Callers that already asked, such as MainWindow_Closing, pass false to avoid a second
            // prompt.
            if (askUserToSaveForm && AskUserToSaveForm() == MessageBoxResult.Cancel)
            {
                return;
            }

            _infoManager.CloseFile();
            _isFormOpened = false;
            _isFormDirty = false;
            _isFormOpenedFromDatabase = false;
            SetWindowTitle();
            _filePathTextBlock.Text = "";
            SetStatus("Form Closed", 3);
            // Resets the command-line edit mode, so the next form opened in this window, for
            // example through WM_COPYDATA, starts unlocked.
            _commandArguments.EditMode = EditMode.Unlocked;
            UpdateEditingMode();

            // In CarepointMode an empty viewer stays out of the way until the next form arrives.
            if (Settings.CarepointMode)
            {
                WindowState = WindowState.Minimized;
            }
        }

        #endregion Close File Command

        #region Save File Command

        private void SaveFileCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _isFormOpened;
        }

        private void SaveFileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (SaveForm())
            {
                // Both modes close after a successful save, which is what the "& Close" and
                // "Attach & Close" labels promise.
                if (Settings.CarepointMode || _commandArguments.EbridgeMode)
                {
                    Close();
                }
            }
        }

        private bool AnotherWindowExists(string windowTitle)
        {
            int currentProcessId = Process.GetCurrentProcess().Id;
            // Matches other processes whose main window title equals windowTitle exactly; a title
            // with a form name appended never matches.
            Process proc = Process.GetProcesses().FirstOrDefault(p => p.MainWindowTitle == windowTitle && p.Id != currentProcessId);

            if (proc == null || proc.Id == Process.GetCurrentProcess().Id)
            {
                return false;
            }

            return true;
        }

        private void OpenNewFormViewerMinimized()
        {
            _logger.Debug("Opening new Form Viewer instance minimized");
            // Starting the other process takes focus, so the flag makes
            // MainViewerWindow_Deactivated take it back once.
            _ignoreNextDeactivatedEvent = true;
            // The start_minimized argument makes the new instance start minimized through
            // LoadWindowPosition.
            Process.Start(new ProcessStartInfo {FileName = "C:\\Program Files (x86)\\Northwind Systems\\Forms\\Viewer\\FormViewer.exe", Arguments = "start_minimized", WindowStyle = ProcessWindowStyle.Minimized});
        }

        private void MainViewerWindow_Deactivated(object sender, EventArgs e)
        {
            // Ordinary deactivations are ignored; only the one caused by
            // OpenNewFormViewerMinimized triggers reactivation.
            if (!_ignoreNextDeactivatedEvent)
            {
                return;
            }

            _ignoreNextDeactivatedEvent = false;
            Activate();
        }

        private bool SaveForm()
        {
            // Checks run in order: lock, required fields, then the destination; either failing
            // check shows a message and returns false so callers such as AskUserToSaveForm abort.
            if (_unlockEditingButton.Visibility == Visibility.Visible)
            {
                MessageBox.Show("Cannot save form because editing is locked.", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!ValidateForm())
            {
                MessageBox.Show("Cannot save form because not all required fields are filled out.", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // A save event is created when the form changed or has none yet, so the first save of
            // a clean form still records one.
            bool createSaveEvent = _isFormDirty || FormHasNoSaveEvents();
            
            if (_commandArguments.EbridgeMode)
            {
                return SaveFormToFile(false, createSaveEvent);
            }

            // CarepointMode and database-opened forms go only to the database; otherwise the file
            // is written first, and && skips the database save when the file save fails.
            if (Settings.CarepointMode || _isFormOpenedFromDatabase)
            {
                return SaveFormToDatabase(createSaveEvent);
            }

            return SaveFormToFile(false, createSaveEvent) && SaveFormToDatabase(createSaveEvent);
        }

        private bool FormHasNoSaveEvents()
        {
            // Any null in the chain gives null == 0, which is false, so a form with unknown save
            // events counts as having some.
            return _infoManager?._formInfo?.Data?.SaveEvents?.Count == 0;
        }

        private bool ValidateForm()
        {
            return _infoManager.ValidateForm();
        }

        private bool SaveFormToFile(bool doNotPromptForSavePath = false, bool createNewSaveEvent = true)
        {
            string formName = _formEditor._form.GetFormName();
            string savePath = null;
            // The e-Bridge file name is the form name, a space, a yyMMdd-HHmmss stamp and ".gdf"
            // inside SaveDirectory; otherwise savePath stays null and the info manager decides
            // where to save.
            if (_commandArguments.EbridgeMode && _commandArguments.SaveDirectory != null)
            {
                savePath = Path.Combine(_commandArguments.SaveDirectory, formName + " " + DateTime.Now.ToString("yyMMdd-HHmmss") + ".gdf");
            }

            if (_infoManager.SaveFile(formName, doNotPromptForSavePath, createNewSaveEvent, savePath))
            {
                // The forwarding file is written only after a successful save, and it points at
                // the path the info manager actually used.
                if (_commandArguments.EbridgeMode && _commandArguments.ReferenceId != null)
                {
                    CreateForwardingInfoFile(_infoManager._savePath, _commandArguments.ReferenceId);
                }

                SetStatus("Form Saved", 3);
                _filePathTextBlock.Text = _infoManager._savePath;
                return true;
            }

            return false;
        }

        private void CreateForwardingInfoFile(string forwardedFilePath, string referenceId)
        {

            // The stamp includes milliseconds, so two forwarding files written within the same
            // second get different names.
            string filePath = Path.Combine("C:\\ProgramData\\Northwind Systems\\e-Net\\Messenger\\Forwarding", "forwarding_info_" + DateTime.Now.ToString("yyMMdd-HHmmss-fff") + ".xml");

            // Path and reference id are XML-escaped so characters such as & or < cannot break the
            // document; delete_when_done and auto_send are fixed values.
            string xmlTemplate =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<forwarding_info>
    <version>6</version>
    <file_to_forward>" + System.Security.SecurityElement.Escape(forwardedFilePath) + @"</file_to_forward>
    <delete_when_done>true</delete_when_done>
    <document_type>FORM</document_type>
    <auto_send>false</auto_send>
    <reference_id>" + System.Security.SecurityElement.Escape(referenceId) + @"</reference_id>
</forwarding_info>
";

            File.WriteAllText(filePath, xmlTemplate);
        }

        private bool SaveFormToDatabase(bool createNewSaveEvent)
        {
            bool savedToCache;
            // savedToCache tells whether the database was reached or the form was kept in the
            // local cache, and only the status text differs.
            if (_infoManager.SaveFormToDatabase(createNewSaveEvent, out savedToCache))
            {
                if (savedToCache)
                {
                    SetStatus("Form saved to local cache", 3);
                }
                else
                {
                    SetStatus("Form saved to database", 3);
                }

                return true;
            }

            return false;
        }

        private async Task WriteSilentlyToPdf()
        {
            using (var perfTimerLogger = new PerfTimerLogger("Loading form from XML " + _commandArguments.FilePath))
            {
                // Loads the form from the file with fixed controls removed before anything is
                // rendered.
                _infoManager.LoadFormFromXml(_commandArguments.FilePath, removeFixedCtrlsOnLoad: true);
                _logger.Info(perfTimerLogger.GetStatus());
            }

            // The delay is read in milliseconds from AppSettings; a missing key converts to 0,
            // giving no wait, while a non-numeric value throws and ends the export with exit code
            // 1.
            var afterOpenTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["LoadFormTimeout"]);
            // Awaiting hands control back to the dispatcher for that long before the canvas is
            // captured.
            await Task.Delay(afterOpenTimeout);

            using (var perfTimerLogger = new PerfTimerLogger("Converting to PDF"))
            {
                SaveToPdf(_commandArguments.ExportPath);
                _logger.Info(perfTimerLogger.GetStatus());
            }
        }

        private void SaveToPdf(string pdfPath)
        {
            //Create a memory stream to store the XPS file (implies .NET 3.5 or Higher)
            using (MemoryStream ms = new MemoryStream())
            {
                //Create a package to store the memory stream
                using (Package pkg = Package.Open(ms, FileMode.Create))
                {
                    //Create an XPS document for the package
                    using (XpsDocument doc = new XpsDocument(pkg))
                    {
                        try
                        {
                            var docWrt = XpsDocument.CreateXpsDocumentWriter(doc);
                            // The form canvas is written as a single visual into the in-memory XPS
                            // package.
                            docWrt.Write(_formEditor._form._canvas);

                            // Closing the document and package flushes the XPS parts into the
                            // memory stream before the converter reads that same stream.
                            doc.Close();
                            pkg.Close();

                            //Convert the XPS document in the memory stream into the output PDF
                            PdfSharp.Xps.XpsConverter.Convert(PdfSharp.Xps.XpsModel.XpsDocument.Open(ms), pdfPath, 0);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException("Error converting form to PDF", ex);
                            // The export action then ends with exit code 1.
                            throw;
                        }

                    }
                }
            }
        }

        #endregion Save File Command

        #region Save File As Command

        private void SaveFileAsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _isFormOpened;
        }

        private void SaveFileAsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Repeats SaveForm's lock and validation checks, but the file is always saved under a
            // new name chosen through SaveFileAs.
            if (_unlockEditingButton.Visibility == Visibility.Visible)
            {
                MessageBox.Show("Cannot save form because editing is locked.", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (!ValidateForm())
            {
                MessageBox.Show("Cannot save form because not all required fields are filled out.", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (_infoManager.SaveFileAs(_formEditor._form.GetFormName()))
            {
                bool savedToCache;
                // The database copy is written without a new save event, and its result only
                // selects which status text is shown.
                _infoManager.SaveFormToDatabase(false, out savedToCache);

                _filePathTextBlock.Text = _infoManager._savePath;
                
                if (savedToCache)
                {
                    SetStatus("Form saved to local cache", 3);
                }
                else
                {
                    SetStatus("Form saved", 3);
                }
            }
        }

        #endregion Save File As Command

        #region Print Command

        private void PrintCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _isFormOpened;
        }

        private void PrintCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Validation is skipped while editing is locked, so a locked form prints even with
            // required fields empty.
            if (_unlockEditingButton.Visibility != Visibility.Visible && !ValidateForm())
            {
                MessageBox.Show("Cannot print/forward form because not all required fields are filled out.", "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // With a printer config file, exactly one configured printer prints directly; zero or
            // several open the selection window. Without the file, PrintManager is given empty
            // printer and server names.
            if (File.Exists(Settings.PrinterConfigPath))
            {
                if (PrinterLibrary?.Printers?.Count == 1)
                {
                    Print(PrinterLibrary.Printers);
                }
                else
                {
                    ShowPrinterControl();
                }
            }
            else
            {
                _printManager.Print(_formEditor._form, "", "");
            }
        }

        private void ShowPrinterControl()
        {
            PrinterControlWindow window = CreatePrinterControlWindow(PrinterLibrary.Printers);
            // The window size is remembered only when the dialog returns true.
            if (window.ShowDialog() == true)
            {
                Settings.PrintControlWindowWidth = window.Width;
                Settings.PrintControlWindowHeight = window.Height;
            }
        }

        private PrinterControlWindow CreatePrinterControlWindow(List<IPrinter> printers)
        {
            PrinterControlWindow printerControlWindow = new PrinterControlWindow(printers);
            printerControlWindow.Owner = this;
            printerControlWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Printing is triggered by the OnPrintClicked event rather than by the dialog result.
            printerControlWindow.OnPrintClicked += PrinterControlWindow_OnPrintClicked;
            printerControlWindow.Width = Settings.PrintControlWindowWidth;
            printerControlWindow.Height = Settings.PrintControlWindowHeight;
            return printerControlWindow;
        }

        private void PrinterControlWindow_OnPrintClicked(List<IPrinter> selectedPrinters)
        {
            Print(selectedPrinters);
        }

        private List<IPrinter> GdPrinterIdsToGdPrinters(List<int> gdPrinterIds)
        {
            List<IPrinter> selectedGdPrinters = new List<IPrinter>();
            // Ids with no configured printer are dropped: ids 3 and 7 with only printer 7
            // configured give a one-item list, and all-unknown ids give an empty list, which Print
            // rejects without printing.
            foreach (int gdPrinterId in gdPrinterIds)
            {
                IPrinter printer = PrinterLibrary.Printers.FirstOrDefault(p => p.Id == gdPrinterId);
                if (printer != null)
                {
                    selectedGdPrinters.Add(printer);
                }
            }
            return selectedGdPrinters;
        }

        private void Print(List<IPrinter> gdPrinters)
        {
            // A null or empty list is logged as an error and prints nothing.
            if (gdPrinters == null || gdPrinters.Count == 0)
            {
                _logger.Error("Printer list is " + (gdPrinters == null ? "null" : "empty") + "!");
                return;
            }

            // Edits create a save event only when the form is unlocked; a form with no save events
            // yet always gets one.
            bool createSaveEvent = 
                (_unlockEditingButton.Visibility != Visibility.Visible && _isFormDirty) || 
                FormHasNoSaveEvents();
            
            bool saveWasSuccessful = true;

            // The file is saved without a prompt when the form changed, has no save events or has
            // never been saved, because printers get the saved file path rather than the canvas.
            if (_isFormDirty || FormHasNoSaveEvents() || String.IsNullOrEmpty(_infoManager._savePath))
            {
                saveWasSuccessful = SaveFormToFile(doNotPromptForSavePath: true, createSaveEvent);
            }

            // The database copy is written without a new save event, whether or not the file save
            // succeeded.
            SaveFormToDatabase(createNewSaveEvent: false);

            if (saveWasSuccessful)
            {
                PrinterLibrary.StartPrinting(gdPrinters, _infoManager._savePath, _infoManager?._formInfo?.Template?.FormName);
            }
        }

        /// <summary>
        /// Created on first use, which loads printers from PrinterConfigPath and subscribes to
        /// queue status; later reads return the same library.
        /// </summary>
        private PrinterLibrary PrinterLibrary
        {
            get
            {
                if (_printerLibrary == null)
                {
                    _printerLibrary = InitPrinterLibrary();
                }

                return _printerLibrary;
            }
        }

        private PrinterLibrary InitPrinterLibrary()
        {
            // The version string is "FormViewer v" plus the entry assembly version, or nothing
            // after the "v" when there is no entry assembly.
            string viewerVersion = $"FormViewer v{Assembly.GetEntryAssembly()?.GetName().Version}";
            PrinterLibrary printerLib = new PrinterLibrary(viewerVersion);
            printerLib.PrintQueStatusChanged += _printerLibrary_PrintQueStatusChangedHandler;
            printerLib.LoadPrinters(Settings.PrinterConfigPath);
            return printerLib;
        }

        private void _printerLibrary_PrintQueStatusChangedHandler(PrinterStatus combinedPrinterStatus)
        {
            string statusText = "";
            int timeToDisplayStatus = 0;
            LogLevel logLevel = LogLevel.Info;

            // Busy shows a status with no auto-hide (0 seconds), while done and error show theirs
            // for 10 seconds; any other status returns early and logs nothing.
            switch (combinedPrinterStatus)
            {
                case PrinterStatus.PrintQueBusy:
                    UpdatePrintStatusWindow(PrintStatusWindow.Status.Printing);
                    statusText = "Printing Form...";
                    break;

                case PrinterStatus.PrintQueDone:
                    UpdatePrintStatusWindow(PrintStatusWindow.Status.PrintSuccess);
                    statusText = "Form Printed";
                    timeToDisplayStatus = 10;

                    // A finished print closes the window in CarepointMode or after a command-line
                    // print with printer ids, deleting the input file first when DeleteFile is
                    // set.
                    if (Settings.CarepointMode || _closeWindowAfterPrinting)
                    {
                        if (_commandArguments.DeleteFile)
                        {
                            Files.TryDeleteFile(_commandArguments.FilePath);
                        }

                        // Close still passes through MainWindow_Closing, which may ask to save a
                        // dirty form.
                        Close();
                    }

                    break;

                case PrinterStatus.PrintQuePrintError:
                    UpdatePrintStatusWindow(PrintStatusWindow.Status.PrintError);
                    statusText = "Error Printing Form";
                    timeToDisplayStatus = 10;
                    logLevel = LogLevel.Error;
                    break;

                default:
                    // do nothing
                    return;
            }

            SetStatus(statusText, timeToDisplayStatus);
            _logger.Log(logLevel, statusText);
        }

        private void UpdatePrintStatusWindow(PrintStatusWindow.Status status)
        {
            // Same pattern as the loading window: one instance, recreated only after the user
            // closes it.
            if (_printStatusWindow == null || _printStatusWindow.IsClosed)
            {
                _printStatusWindow = new PrintStatusWindow();
                _printStatusWindow.Owner = this;
                _printStatusWindow.Show();
            }

            _printStatusWindow.SetStatus(status);
        }

        #endregion Print Command

        #region Unlock Editing Command

        private void UnlockEditingCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _isFormOpened;
        }

        private void UnlockEditingCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // AlwaysLocked can never be unlocked; otherwise the entered password is checked
            // against EditingPassword, and success unlocks without changing
            // _commandArguments.EditMode.
            if (_commandArguments.EditMode == EditMode.AlwaysLocked)
            {
                MessageBox.Show("This form cannot be unlocked for editing\nbecause it's opened from a local database.\nContact GD for more info.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (PromptForPassword("Enter editing password:", Settings.EditingPassword))
            {
                _formEditor.LockEditing(false);
                _unlockEditingButton.Visibility = Visibility.Hidden;
            }
        }

        #endregion Unlock Editing Command

        #region Instant Recall Command

        private void InstantRecallCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Shown and usable only in CarepointMode with ShowInstantRecallButton on, matching the
            // visibility set in HandleCarepointMode.
            e.CanExecute = Settings.CarepointMode && Settings.ShowInstantRecallButton;
        }

        private void InstantRecallCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Starts the external program with the start_mini_view argument; if it cannot
                // start, the error is logged and shown.
                Process.Start(new ProcessStartInfo {FileName = "C:\\Program Files (x86)\\Northwind Systems\\Instant Recall\\CPInstantRecall.exe", Arguments = "start_mini_view"});
            }
            catch (Exception ex)
            {
                string errorMsg = "Error starting Instant Recall: " + ex.Message;
                _logger.Log(LogLevel.Error, errorMsg);
                MessageBox.Show(errorMsg, "Form Viewer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion Instant Recall Command

        #region HL7 Export Command

        private void Hl7ExportCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _isFormOpened;
        }

        private void Hl7ExportCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The info manager does the export, and only its boolean result picks the message
            // shown.
            if (_infoManager.ExportToHl7())
            {
                MessageBox.Show("Form exported successfully.", "Form Viewer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                MessageBox.Show("Error exporting form.", "Form Viewer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion HL7 Export Command

        #region Settings Command

        private void SettingsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void SettingsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowSettings();
        }

        #endregion Settings Command

        #region Exit Command

        private void ExitCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExitCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        #endregion Exit Command

        private void ShowSettings()
        {
            // No password set, a correct entry in the last three minutes, or a correct entry now
            // opens the window; it is modeless, so the viewer stays usable.
            if (String.IsNullOrEmpty(Settings.SettingsPassword) || _hasUserEnteredPasswordRecently || PromptForSettingsPassword())
            {
                new SettingsWindow(_commandArguments) {Owner = this}.Show();
            }
        }

        private bool PromptForSettingsPassword()
        {
            if (PromptForPassword("Enter settings password:", Settings.SettingsPassword))
            {
                _hasUserEnteredPasswordRecently = true;

                // The timer is created once and started on each successful entry, so the grace
                // period runs three minutes from that entry.
                if (_passwordTimer == null)
                {
                    _passwordTimer = new DispatcherTimer();
                    _passwordTimer.Interval = TimeSpan.FromMinutes(3);
                    _passwordTimer.Tick += _passwordTimer_Tick;
                }

                _passwordTimer.Start();
                return true;
            }
            return false;
        }

        private void _passwordTimer_Tick(object sender, EventArgs e)
        {
            _passwordTimer.Stop();
            _hasUserEnteredPasswordRecently = false;
        }

        private bool PromptForPassword(string prompt, string password)
        {
            PasswordWindow passwordWindow = new PasswordWindow();
            passwordWindow.Owner = this;
            passwordWindow.Prompt = prompt;
            // The expected password is handed to the window, and the dialog result decides whether
            // it matched.
            passwordWindow.Password = password;
            passwordWindow.ShowDialog();
            return passwordWindow.DialogResult.Value;
        }

        private void SetStatus(String statusText, int autoHideTimeInSeconds = 0)
        {
            if (_savedStatusTimer == null)
            {
                _savedStatusTimer = new DispatcherTimer();
                _savedStatusTimer.Tick += _savedStatusTimer_Tick;
            }

            // A new message stops any pending clear: "Form Saved" with 3 seconds followed by
            // "Printing Form..." with 0 leaves the printing text until another status replaces it.
            _statusTextBlock.Text = statusText;
            _savedStatusTimer.Stop();
            // Zero or a negative time keeps the text until the next SetStatus call.
            if (autoHideTimeInSeconds > 0)
            {
                _savedStatusTimer.Interval = TimeSpan.FromSeconds(autoHideTimeInSeconds);
                _savedStatusTimer.Start();
            }
        }

        private void _savedStatusTimer_Tick(object sender, EventArgs e)
        {
            _savedStatusTimer.Stop();
            _statusTextBlock.Text = "";
        }

        /// <summary>
        /// The dwData value that marks a WM_COPYDATA message as a request to open a form file.
        /// </summary>
        private enum CopyDataMessageType
        {
            OpenFormMessage = 1,
        }

        /// <summary>
        /// A fresh helper each time; the handle is zero until the window's native source exists.
        /// </summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu, Int32 wPosition, Int32 wFlags, Int32 wIDNewItem, string lpNewItem);

        private void HandleSystemMenu()
        {
            // Get the system menu of the form.  
            IntPtr systemMenuHandle = GetSystemMenu(Handle, false);

            // Add a separator and "Settings..." menu option.
            InsertMenu(systemMenuHandle, 5, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty);
            // The new item carries _SettingsSysMenuID, which WndProc catches in WM_SYSCOMMAND.
            InsertMenu(systemMenuHandle, 6, MF_BYPOSITION, _SettingsSysMenuID, "Settings...");
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The hook is added once the native window exists, and from then on WndProc sees each
            // message before WPF handles it.
            base.OnSourceInitialized(e);            
            (PresentationSource.FromVisual(this) as HwndSource).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                // Windows uses the four low bits of its own commands (0xF000 and up), e.g. a title
                // bar double-click restores with SC_RESTORE | 2; the menu's own IDs stay whole.
                int command = wParam.ToInt32();
                switch (command >= 0xF000 ? command & 0xFFF0 : command)
                {
                    // The Settings item opens the same password-guarded window as the Settings
                    // command, and the message is marked handled.
                    case _SettingsSysMenuID:
                        ShowSettings();  
                        handled = true;                        
                        break;                    
                    // The first restore after a minimized start is swallowed and turned into a
                    // maximize, so a window saved maximized comes back maximized; later restores
                    // behave normally.
                    case SC_RESTORE:
                        if (_maximizeOnNextRestoreEvent)
                        {
                            _maximizeOnNextRestoreEvent = false;
                            handled = true;
                            WindowState = WindowState.Maximized;
                            _logger.Debug("Maximizing instead of restoring (once only)");
                        }
                        break;
                }
            }
            else if (msg == NativeMethods.WM_COPYDATA)
            {
                // lParam points to a COPYDATASTRUCT; messages with any other dwData value are
                // ignored.
                NativeMethods.COPYDATASTRUCT cds = (NativeMethods.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeMethods.COPYDATASTRUCT));
                if ((int) cds.dwData == (int) CopyDataMessageType.OpenFormMessage)
                {
                    // lpData is read as a null-terminated ANSI string holding the file path.
                    string filePath = Marshal.PtrToStringAnsi(cds.lpData);
                    _logger.Info("Received file path to open: " + filePath);
                    // A minimized window is brought back maximized or normal depending on the
                    // pending flag, which is cleared either way so a later restore is not altered.
                    if (WindowState == WindowState.Minimized)
                    {
                        if (_maximizeOnNextRestoreEvent)
                        {
                            WindowState = WindowState.Maximized;
                        }
                        else
                        {
                            WindowState = WindowState.Normal;
                        }                        
                    }
                    _maximizeOnNextRestoreEvent = false;
                    Activate();
                    // Opened like the command-line Open action, which may start a spare minimized
                    // viewer.
                    OpenFile(filePath, true);
                }
            }

            // Always returns zero; whether WPF still processes the message depends only on
            // handled.
            return IntPtr.Zero;
        }
    }
}
