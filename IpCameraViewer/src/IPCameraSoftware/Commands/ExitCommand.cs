/*
 * Shuts down the whole WPF application when the Exit command runs, and always allows the command.
 */
using System.Windows;
using System.Windows.Input;

namespace IPCameraSoftware.Commands
{
    internal static class ExitCommand
    {
        public static void Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        public static void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
