// Stand-in for the ActionCommand of the Microsoft.Xaml.Behaviors.Wpf library (not served here):
// an ICommand that runs the given action. Only the members its callers use.
using System;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors.Core
{
    public sealed class ActionCommand : ICommand
    {
        private readonly Action<object> m_Action;

        public ActionCommand(Action action)
        {
            m_Action = p => action();
        }

        public ActionCommand(Action<object> objectAction)
        {
            m_Action = objectAction;
        }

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
            m_Action(parameter);
        }
    }
}
