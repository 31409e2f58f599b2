/*
 * Opens the compiled help file from the program's current directory in a maximized window when the
 * Help command runs. The command is always enabled.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using LorsaRix.Common;

namespace IPCameraSoftware.Commands
{
    internal static class HelpCommand
    {
        public static void Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var helpPath = Path.Combine(FileUtil.GetCurrentDirectory(), "LorsaRix-Help.chm");
            // Any failure to start the help viewer, such as a missing file, is swallowed, so the
            // command then does nothing visible.
            try
            {
                ProcessUtil.Shell(helpPath, string.Empty, ProcessWindowStyle.Maximized, false);
            }
            catch
            {
            }
        }

        public static void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
