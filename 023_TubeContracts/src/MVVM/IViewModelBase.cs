using System;
using System.ComponentModel;
using System.Windows.Input;

namespace TubeContracts.MVVM
{
    /// <summary>
    /// A view model shown by the MVVM service in a dialog with OK and Cancel.
    /// </summary>
    public interface IViewModelBase : INotifyPropertyChanged
    {
        string Title { get; }
        bool Topmost { get; }
        event Action RequestClose;
        ICommand Ok { get; }
        ICommand Cancel { get; }
    }

    /// <summary>
    /// A view the MVVM service maps to its view model.
    /// </summary>
    public interface IViewBase
    {
    }
}
