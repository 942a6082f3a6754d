/*
 * Picks a subscription logger from the runtime type of a settings property's current value: a
 * collection-change notifier gets a collection logger, an observable dictionary gets a dictionary
 * logger, and anything else returns null.
 */
using System.Collections.Specialized;
using NLog;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure.Observables;

namespace TubeScan.Settings.Logging
{
    static class ObservableLoggerFactory
    {
        // External interface
        public static SubscriptionLogger CreateSubscriptionLogger(ISettings settings, ISettings cacheSettings, System.Reflection.PropertyInfo propertyInfo, Logger logger)
        {
            var collection = propertyInfo.GetValue(settings) as INotifyCollectionChanged;
            if (collection != null)
                return new CollectionSubscriptionLogger(settings, cacheSettings, propertyInfo, logger, collection);

            // The property is read again here; a value implementing both interfaces always takes
            // the collection branch above.
            var dictionary = propertyInfo.GetValue(settings) as IObservableDictionary;
            if (dictionary != null)
                return new DictionarySubscriptionLogger(settings, cacheSettings, propertyInfo, logger, dictionary);

            return null;
        }
    }
}
