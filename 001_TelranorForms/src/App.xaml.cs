/*
 * Starts the form viewer. The constructor logs the assembly version and process id, builds a
 * dependency-injection container with HTTP client support, parses the command arguments and hands
 * them to Settings. OnStartup then creates the main window with both and shows it.
 * Settings.Initialize runs only after parsing because it takes the parsed arguments. For print and
 * save actions the same window is still created and shown, but shrunk and hidden from view.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using NLog;

namespace Telranor.Forms
{
    public partial class App : Application
    {
        private readonly CommandArguments _commandArguments;
        private readonly ServiceProvider _serviceProvider;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public App()
        {
            var revision = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var pid = Process.GetCurrentProcess().Id.ToString();
            _logger.Log(LogLevel.Info, "~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~ Form Viewer (Rev" + revision + " PID:" + pid + ") started ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");

            // Only an HTTP client factory is registered here; the provider is passed on to the
            // main window in OnStartup.
            _serviceProvider = BuildServiceProvider();
            
            _logger.Debug("Parsing command arguments...");
            _commandArguments = new CommandArguments();
            _commandArguments.Parse();
            _logger.Debug("Parsed command arguments.");

            // https://stackoverflow.com/questions/2554864/wpf-application-keeps-running-after-i-close-all-windows
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            _logger.Debug("Initializing settings...");
            Settings.Initialize(_commandArguments);
            _logger.Debug("Initialized settings.");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            _logger.Debug("base.OnStartup(e);");
            base.OnStartup(e);

            _logger.Debug("Creating mainViewerWindow...");
            MainViewerWindow mainViewerWindow = new MainViewerWindow(_serviceProvider, _commandArguments);
            _logger.Debug("Created mainViewerWindow.");

            // These three actions run without user interaction, so the window is made 0 by 0,
            // borderless, not activated and absent from the taskbar. Show is still called below so
            // that the window exists as the main window that the shutdown mode waits on.
            if ((_commandArguments.Action == CommandAction.Print) ||
                (_commandArguments.Action == CommandAction.SaveToFileFromDatabase) ||
                (_commandArguments.Action == CommandAction.SaveToDatabaseFromFile))
            {
                mainViewerWindow.Width = 0;
                mainViewerWindow.Height = 0;
                mainViewerWindow.WindowStyle = WindowStyle.None;
                mainViewerWindow.ShowActivated = false;
                mainViewerWindow.ShowInTaskbar = false;
            }

            _logger.Debug("Showing mainViewerWindow...");
            mainViewerWindow.Show();
        }

        private ServiceProvider BuildServiceProvider()
        {
            var serviceCollection = new ServiceCollection();
            serviceCollection.AddHttpClient();

            return serviceCollection.BuildServiceProvider();
        }
    }
}
