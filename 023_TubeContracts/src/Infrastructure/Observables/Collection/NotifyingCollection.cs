using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace TubeContracts.Infrastructure.Observables.Collection
{
    /// <summary>
    /// A collection that tells its views of every change.
    /// </summary>
    public class NotifyingCollection<T> : ObservableCollection<T>
    {
    }

    /// <summary>
    /// A notifying collection that, when asked to, also logs each change of an item it holds.
    /// </summary>
    public class ObservableCollectionLogItemChange<T> : NotifyingCollection<T>
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private readonly bool m_Subscribe;

        public ObservableCollectionLogItemChange()
        {
        }

        public ObservableCollectionLogItemChange(bool subscribe)
        {
            m_Subscribe = subscribe;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (m_Subscribe)
            {
                foreach (var item in e.OldItems ?? new T[0])
                    if (item is INotifyPropertyChanged old) old.PropertyChanged -= OnItemChanged;
                foreach (var item in e.NewItems ?? new T[0])
                    if (item is INotifyPropertyChanged added) added.PropertyChanged += OnItemChanged;
            }
            base.OnCollectionChanged(e);
        }

        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            log.Info("{0}: {1} changed", sender, e.PropertyName);
        }
    }
}
