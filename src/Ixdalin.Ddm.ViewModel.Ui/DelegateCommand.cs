/*
 * Wraps an Action<object> as an ICommand and passes the command parameter straight to it.
 */
using System;
using System.Windows.Input;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// A command that runs a view model's method.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;

        public DelegateCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers are never stored and CanExecute is always true, so bound controls stay enabled;
        /// any refusal must happen inside the wrapped action.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }
    }
}
