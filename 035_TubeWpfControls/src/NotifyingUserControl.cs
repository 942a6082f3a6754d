using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace TubeWpfControls
{
    /// <summary>
    /// User control that is its own binding source: derived controls raise PropertyChanged for
    /// their properties through NotifyPropertyChanged.
    /// </summary>
    public class NotifyingUserControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
