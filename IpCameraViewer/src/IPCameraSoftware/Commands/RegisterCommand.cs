/*
 * Runs the license registration dialog, owned by the window that raised the command. The command
 * is always enabled.
 */
using System.Windows;
using System.Windows.Input;

namespace IPCameraSoftware.Commands
{
    internal static class RegisterCommand
    {
        public static void Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LicenseManager.Register(sender as Window);
        }

        public static void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
