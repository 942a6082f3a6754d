using TubeContracts.Pattern;
using System;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors.Core;

#pragma warning disable SA1623 // Property summary documentation should match accessors
#pragma warning disable SA1649 // File name should match first type name

namespace TubeContracts.MVVM {
    /// <summary>
    /// used to abstract Dialogs
    /// </summary>
    public abstract class ViewBase : NotifyPropertyChanged, IViewModelBase {
        /// <summary>
        /// The title for the dialog.
        /// </summary>
        /// <returns>title.</returns>
        public abstract string Title { get; }
        /// <summary>
        /// gets a value indicating whether to be topmost.
        /// </summary>
        public virtual bool Topmost => false;
        /// <summary>
        /// Event raised on windows closing.
        /// </summary>
        public event Action RequestClose = () => { };

        /// <summary>
        /// Raises the request close event.
        /// </summary>
        protected void OnRequestingClose() => RequestClose();
        /// <inheritdoc />
        public virtual ICommand Ok { get; protected set; } = new ActionCommand(() => { });
        /// <inheritdoc />
        public virtual ICommand Cancel { get; protected set; } = new ActionCommand(() => { });
    }
}
