/*
 * Sets up the WPF app at startup: it builds one EventLogger shared by the window monitor, the main
 * window and the update service, shows the main window, creates the tray icon, then awaits an
 * update check, and on exit it disposes the tray icon.
 */
using Hardcodet.Wpf.TaskbarNotification;
using MeldaRel.Services;
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Windows;

namespace MeldaRel
{
    public partial class App : Application
    {
        public static TaskbarIcon? TrayIcon { get; private set; }

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // The file is required, so if it is missing, Build throws and startup stops before any
            // window appears.
            IConfiguration configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            var eventLogger = new EventLogger(configuration);
            new MainWindow(new WindowMonitorService(eventLogger), new RegistryKeyReaderService(), configuration, eventLogger).Show();

            TrayIcon = new TaskbarIcon { ToolTipText = "MeldaRel" };

            await new UpdateService(new HttpClient(), eventLogger, new RegistryService(configuration)).CheckForUpdatesAsync();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            TrayIcon?.Dispose();
        }
    }
}
