/*
 * Tray-icon command that forwards each call to the NotifyIconViewModel method chosen by the
 * command kind given at construction. Every branch of CanExecute returns true, so both tray
 * commands are always enabled.
 */
using System;
using System.Windows.Input;
using GalneRex.ViewModels;
using EpbSharedLib.Enums;

namespace GalneRex.Commands
{
    class NotifyIconCommandProcessor : ICommand
    {
        private readonly NotifyIconViewModel viewModel;
        private readonly SharedCommands.TrayIcon commandAction;

        public NotifyIconCommandProcessor(NotifyIconViewModel viewModel, SharedCommands.TrayIcon commandAction)
        {
            this.viewModel = viewModel;
            this.commandAction = commandAction;
        }

        /// <summary>
        /// Requery is tied to CommandManager.RequerySuggested, although the answer from CanExecute
        /// never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            bool response = true;

            switch (commandAction)
            {
                case SharedCommands.TrayIcon.ShowMainWindow:
                    response = true;
                    break;
                case SharedCommands.TrayIcon.ExitApplication:
                    response = true;
                    break;
                default:
                    response = true;
                    break;
            }

            return response;
        }

        public void Execute(object parameter)
        {
            // ShowMainWindow creates the main window on first use, and ExitApplication stops
            // consuming and flags the app as shutting down. Any other command kind does nothing.
            switch (commandAction)
            {
                case SharedCommands.TrayIcon.ShowMainWindow:
                    viewModel.ShowMainWindow();
                    break;
                case SharedCommands.TrayIcon.ExitApplication:
                    viewModel.ExitApplication();
                    break;
            }
        }
    }
}
