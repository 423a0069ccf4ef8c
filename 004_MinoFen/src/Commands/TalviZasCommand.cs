/*
 * Forwards one fixed view-model action per command instance: the PanicButtons value given at
 * construction selects which TalviZasViewModel method Execute calls, and the command parameter is
 * ignored.
 */
using System;
using System.Windows.Input;
using MinoFen.ViewModels;

namespace MinoFen.Commands
{
    public class TalviZasCommand : ICommand
    {
        private readonly TalviZasViewModel viewModel;
        private readonly Enums.Commands.PanicButtons commandAction;

        public TalviZasCommand(TalviZasViewModel viewModel, Enums.Commands.PanicButtons commandAction)
        {
            this.viewModel = viewModel;
            this.commandAction = commandAction;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Always true, so the bound control never disables this command.
            return true;
        }

        public void Execute(object parameter)
        {
            // A PanicButtons value without a case here makes Execute do nothing.
            switch (commandAction)
            {
                case Enums.Commands.PanicButtons.MouseEnter:
                    viewModel.MouseEnter();
                    break;
                case Enums.Commands.PanicButtons.MouseLeave:
                    viewModel.MouseLeave();
                    break;
                case Enums.Commands.PanicButtons.Loaded:
                    viewModel.ProcessUCLoad();
                    break;
                case Enums.Commands.PanicButtons.Unloaded:
                    viewModel.ProcessUCUnload();
                    break;
            }
        }
    }
}
