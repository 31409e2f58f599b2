/*
 * Starts the program by reading the command-line options, checking the config and applying any
 * network delay as the connection timeout, then shows the main window and reports any option error
 * in it.
 */
using System;
using System.Windows;
using IpCameraViewer.Tools;
using MediaStreamProcessor;

namespace IpCameraViewer
{
    /// <summary>
    /// The program's start: the command-line options, the config file, then the main window.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var options = new StartupOptions(Environment.GetCommandLineArgs());
            MediaUtils.ValidateConfig();
            if (options.IsNetworkDelaySet)
            {
                // The option is multiplied by 1000 for the timeout, so a delay of 5 gives 5000.
                Utils.NetConnectionTimeout = options.NetworkAllowedDelay * 1000;
            }

            var mainWindow = new MainWindow(options);
            MainWindow = mainWindow;
            mainWindow.Show();

            // The error is shown only after Show, because ShowError opens a modal dialog on the
            // main window.
            if (!string.IsNullOrEmpty(options.ErrorMessage))
            {
                mainWindow.ShowError(options.ErrorMessage);
            }
        }
    }
}
