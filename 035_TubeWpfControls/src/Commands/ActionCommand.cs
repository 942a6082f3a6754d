using System;

namespace TubeWpfControls.Commands
{
    /// <summary>
    /// Command that runs an action with the command parameter; CanExecute is asked again whenever
    /// WPF re-queries its commands.
    /// </summary>
    public class ActionCommand : RelayCommand<object>
    {
        public ActionCommand(Action<object> execute, Func<object, bool> canExecute = null)
            : base(execute, canExecute)
        {
        }
    }
}
