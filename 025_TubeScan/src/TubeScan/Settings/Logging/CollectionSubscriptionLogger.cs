using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using NLog;
using TubeContracts.Infrastructure.Observables;

namespace TubeScan.Settings.Logging
{
    /// <summary>
    /// Logs the changes of an observable collection property of a settings object: items added or
    /// removed, and property changes of the items themselves.
    /// </summary>
    class CollectionSubscriptionLogger : SubscriptionLogger
    {
        public CollectionSubscriptionLogger(ISettings settings, ISettings cacheSettings, PropertyInfo propertyInfo, Logger logger, INotifyCollectionChanged collection)
            : base(settings, cacheSettings, propertyInfo, logger)
        {
            collection.CollectionChanged += OnCollectionChanged;
            Subscribe(collection as IEnumerable);
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Logger.Info("{0}.{1}: {2}", SettingsType.Name, PropertyInfo.Name, e.Action);
            Subscribe(e.NewItems);
        }

        private void Subscribe(IEnumerable items)
        {
            foreach (var item in items?.OfType<INotifyPropertyChanged>() ?? Enumerable.Empty<INotifyPropertyChanged>())
            {
                if (!Subscribers.Any(s => s.Equals(item)))
                {
                    var subscriber = new ItemSubscriber(item);
                    subscriber.SubscriberChanged += (sender, e) => Logger.Info("{0}.{1}: {2} of an item changed", SettingsType.Name, PropertyInfo.Name, (e as SubscriberChangedEventArgs)?.PropertyName);
                    Subscribers.Add(subscriber);
                }
            }
        }
    }

    /// <summary>
    /// Watches one item; equal to the item it watches and to another subscriber of that item.
    /// </summary>
    class ItemSubscriber : Subscriber
    {
        public ItemSubscriber(INotifyPropertyChanged item) : base(item) { }

        protected override void ValueChanged(object sender, PropertyChangedEventArgs e)
        {
            RaiseSubscriberChanged(sender, new SubscriberChangedEventArgs(e.PropertyName));
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(obj, NotifyingObject) || obj is ItemSubscriber other && ReferenceEquals(other.NotifyingObject, NotifyingObject);
        }

        public override int GetHashCode()
        {
            return NotifyingObject.GetHashCode();
        }
    }

    /// <summary>
    /// Logs the entries added, removed or changed in an observable dictionary property of a
    /// settings object.
    /// </summary>
    class DictionarySubscriptionLogger : SubscriptionLogger
    {
        public DictionarySubscriptionLogger(ISettings settings, ISettings cacheSettings, PropertyInfo propertyInfo, Logger logger, IObservableDictionary dictionary)
            : base(settings, cacheSettings, propertyInfo, logger)
        {
            dictionary.DictionaryChanged += (sender, e) => Logger.Info("{0}.{1}: {2} {3} = {4}", SettingsType.Name, PropertyInfo.Name, e.Action, e.Key, e.Value);
        }
    }
}
