/*
 * Decides whether each alert-view command may run and sends its execution to the alert view model.
 * One instance is made per command kind. CanExecute reads the view model's current alert each time
 * it is asked, and Execute calls the matching view-model method.
 */
using System;
using System.Windows.Input;
using GalneRex.ViewModels;
using EpbSharedLib.Enums;

namespace GalneRex.Commands
{
    class AlertViewCommandProcessor : ICommand
    {
        /// <summary>
        /// Read on every CanExecute call, so whether a button is enabled follows whatever alert the
        /// view model holds at that moment.
        /// </summary>
        private readonly AlertViewViewModel viewModel;
        private readonly SharedCommands.AlertView commandAction;

        public AlertViewCommandProcessor(AlertViewViewModel viewModel, SharedCommands.AlertView commandAction)
        {
            this.viewModel = viewModel;
            this.commandAction = commandAction;
        }

        /// <summary>
        /// Hooks into CommandManager.RequerySuggested, so WPF asks CanExecute again on its own
        /// triggers, such as input or focus changes. The 20-minute cutoff below only disables the
        /// button once such a requery happens.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            bool response = true;

            // With no alert loaded, every command kind is disabled.
            if (viewModel.ObjAlert == null)
            {
                response = false;
            }
            else
            {
                switch (commandAction)
                {
                    case SharedCommands.AlertView.Update:
                        // Update is enabled only when the memo is non-empty and differs from
                        // OriginalMemo, so an untouched or cleared memo cannot be saved.
                        if (string.IsNullOrEmpty(viewModel.ObjAlert.AlertMemo) ||
                            viewModel.ObjAlert.OriginalMemo == viewModel.ObjAlert.AlertMemo)
                        {
                            response = false;
                        }
                        break;
                    case SharedCommands.AlertView.ConfirmReceipt:
                        // Has the confirmation time passed
                        // or has the alerts been confirmed by someone else?
                        var start = viewModel.ObjAlert.AlertDateTime;
                        var end = DateTime.Now;
                        var duration = end.Subtract(start);
                        // Example: an alert raised 19.5 minutes ago gives TotalMinutes 19.5 and
                        // stays enabled. At 20 minutes or later, or once Confirmed is set, it is
                        // disabled.
                        if (viewModel.ObjAlert.Confirmed || duration.TotalMinutes >= 20)
                        {
                            response = false;
                        }
                        break;
                }
            }
            return response;
        }

        public void Execute(object parameter)
        {
            switch (commandAction)
            {
                case SharedCommands.AlertView.Update:
                    viewModel.UpdateMemo();
                    break;
                case SharedCommands.AlertView.ConfirmReceipt:
                    viewModel.ConfirmReceipt();
                    break;
            }
        }
    }
}
