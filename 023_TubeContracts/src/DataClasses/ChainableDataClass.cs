/*
 * Base for data classes with two independent change events, standard PropertyChanged and
 * ChainedPropertyChanged, each raised by its own method using the caller's member name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TubeContracts.DataClasses
{
    public abstract class ChainableDataClass : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangedEventHandler ChainedPropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises only ChainedPropertyChanged, so callers wanting both events must call both
        /// methods.
        /// </summary>
        public void NotifyChainedPropertyChanged([CallerMemberName] string propertyName = "")
        {
            ChainedPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
