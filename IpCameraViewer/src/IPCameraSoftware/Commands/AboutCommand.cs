/*
 * Shows a modal About dialog with the running assembly's version and the current license details,
 * and keeps the command always enabled. CommandsBinder.BindAboutCommand attaches both handlers to
 * a window.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using IPCameraSoftware;
using LorsaRix_Common_WPF;

namespace IPCameraSoftware.Commands
{
    internal static class AboutCommand
    {
        public static void Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // LicenseStatus comes from a fresh license check each time the dialog opens.
            var aboutWindow = new AboutWindow(new AboutSettings
            {
                CompanyName = "Lorsarix",
                ProgramName = "IPCameraSoftware",
                Version = "IPCameraSoftware " + version.Major.ToString() + "." + version.Minor.ToString(),
                SalesEmail = "info@vendor.example",
                SalesPhone = "",
                SupportEmail = "info@vendor.example",
                WebSite = "http://www.vendor.example",
                LicenseStatus = LicenseManager.GetLicenseInfo()
            });
            // If the command was handled by something other than a Window, Owner is set to null.
            // ShowDialog then blocks until the dialog closes.
            aboutWindow.Owner = sender as Window;
            aboutWindow.ShowDialog();
        }

        public static void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
