/*
 * Base for loggers tied to one settings property, holding the live settings, their runtime type, a
 * cache settings object, the logger, the property, and a subscriber list for subclasses to fill.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NLog;
using TubeContracts.Configuration;

namespace TubeScan.Settings.Logging
{
    abstract class SubscriptionLogger
    {
        protected IList<Subscriber> Subscribers { get; } = new List<Subscriber>();

        public SubscriptionLogger(ISettings settings, ISettings cacheSettings, PropertyInfo propertyInfo,
            Logger logger)
        {
            Settings = settings;
            // settings must not be null, since GetType is called on it.
            SettingsType = settings.GetType();
            Cache = cacheSettings;
            Logger = logger;
            PropertyInfo = propertyInfo;
        }
        protected ISettings Settings { get; private set; }
        protected Type SettingsType { get; private set; }
        protected ISettings Cache { get; private set; }
        protected Logger Logger { get; private set; }
        protected PropertyInfo PropertyInfo { get; private set; }
    }
}
