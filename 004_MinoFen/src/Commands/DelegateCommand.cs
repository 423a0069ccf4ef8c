using System;
using System.Windows.Input;

namespace MinoFen.Commands
{
    /// <summary>
    /// Runs an action of its view model with the command parameter; canExecute is asked when the
    /// command is bound.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<bool> canExecute;

        public DelegateCommand(Action<object> execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute();
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
