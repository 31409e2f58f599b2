/*
 * Holds the application's four routed commands as shared single instances and attaches each
 * command's execute and can-execute handlers to a given window. A window must be bound first, so
 * that a command raised inside it finds a handler as the routed event bubbles up. Without a
 * binding the command stays disabled there.
 */
using System.Windows;
using System.Windows.Input;

namespace IPCameraSoftware.Commands
{
    internal static class CommandsBinder
    {
        /// <summary>
        /// Each command is created once per process and identified by its name and owner type. The
        /// UI that invokes a command and the binding that handles it must use the same instance.
        /// </summary>
        private static readonly RoutedCommand _exitCommand = new RoutedCommand("Exit", typeof(CommandsBinder));
        private static readonly RoutedCommand _aboutCommand = new RoutedCommand("About", typeof(CommandsBinder));
        private static readonly RoutedCommand _registerCommand = new RoutedCommand("Register", typeof(CommandsBinder));
        private static readonly RoutedCommand _helpCommand = new RoutedCommand("Help", typeof(CommandsBinder));

        public static RoutedCommand Exit
        {
            get { return _exitCommand; }
        }

        public static RoutedCommand About
        {
            get { return _aboutCommand; }
        }

        public static RoutedCommand Register
        {
            get { return _registerCommand; }
        }

        public static RoutedCommand Help
        {
            get { return _helpCommand; }
        }

        public static void BindExitCommand(Window window)
        {
            BindCommand(window, _exitCommand, ExitCommand.Executed, ExitCommand.CanExecute);
        }

        public static void BindAboutCommand(Window window)
        {
            BindCommand(window, _aboutCommand, AboutCommand.Executed, AboutCommand.CanExecute);
        }

        public static void BindRegisterCommand(Window window)
        {
            BindCommand(window, _registerCommand, RegisterCommand.Executed, RegisterCommand.CanExecute);
        }

        public static void BindHelpCommand(Window window)
        {
            BindCommand(window, _helpCommand, HelpCommand.Executed, HelpCommand.CanExecute);
        }

        /// <summary>
        /// The binding goes into the window's own CommandBindings, so it answers only for elements
        /// inside that window. Calling a Bind method twice on one window adds a second binding for
        /// the same command.
        /// </summary>
        private static void BindCommand(Window window, ICommand command, ExecutedRoutedEventHandler executed, CanExecuteRoutedEventHandler canExecute)
        {
            window.CommandBindings.Add(new CommandBinding(command, executed, canExecute));
        }
    }
}
