using System;
using System.Windows.Input;

namespace TubeWpfControls.Commands
{
    /// <summary>
    /// Command with a typed parameter; a parameter of another type (or null for a value type) cannot execute.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> m_Execute;
        private readonly Func<T, bool> m_CanExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            m_Execute = execute;
            m_CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // null passes only when T can hold it: RelayCommand<int> with null returns false,
            // RelayCommand<string> with null reaches m_CanExecute.
            if (!(parameter is T) && (parameter != null || default(T) != null))
            {
                return false;
            }
            return m_CanExecute == null || m_CanExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            // No type check here; a wrong type, or null for a value type, throws on the cast.
            m_Execute((T)parameter);
        }
    }
}
