namespace JalbeNix.ServiceRegistry
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using NLog;
    using TubeContracts.IO;

    /// <summary>
    /// The generic lookups. They live in a base class because a generic method cannot be declared
    /// beside the Services and Settings properties of the same name.
    /// </summary>
    public abstract class ServiceExtensionsBase
    {
        /// <summary>
        /// The service registered under type; TAccessor names the accessor the caller goes through.
        /// </summary>
        public static object Services<TAccessor>(ServiceType type)
        {
            return ServiceExtensions.Services[type];
        }

        /// <summary>
        /// The settings registered under type as T, or null.
        /// </summary>
        public static T Settings<T>(SettingsType type) where T : class
        {
            return ServiceExtensions.Settings[type] as T;
        }
    }

    /// <summary>
    /// The process-wide registry of services and settings. Every service and setting registers
    /// itself; callers fetch them by type. A type with several names finds the same entry, since
    /// the names are aliases of one enum value.
    /// </summary>
    public class ServiceExtensions : ServiceExtensionsBase
    {
        public static ServiceCollection Services { get; } = new ServiceCollection();

        public static SettingsCollection Settings { get; } = new SettingsCollection();

        /// <summary>
        /// Registers service under its ServiceType. Once the registry is initialized, a service
        /// registered later is initialized at once.
        /// </summary>
        public static void Register(IService service)
        {
            Services.Register(service);
        }

        /// <summary>
        /// Initializes every registered service and settings object.
        /// </summary>
        public static void InitializeAll()
        {
            Services.InitializeAll();
        }
    }

    /// <summary>
    /// The same registry under the name some callers give it (ServiceRegistry.Services[...]).
    /// </summary>
    public static class ServiceRegistry
    {
        public static ServiceCollection Services => ServiceExtensions.Services;

        public static SettingsCollection Settings => ServiceExtensions.Settings;
    }

    /// <summary>
    /// Extension methods that services use on themselves.
    /// </summary>
    public static class ServiceRegistryExtensions
    {
        public static void Register(this IService me)
        {
            ServiceExtensions.Register(me);
        }

        public static void Unregister(this IService me)
        {
            ServiceExtensions.Services.Unregister(me);
        }

        public static ServiceCollection GetRegistry(this IService me)
        {
            return ServiceExtensions.Services;
        }
    }

    /// <summary>
    /// The services, one per ServiceType.
    /// </summary>
    public class ServiceCollection
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly object m_Lock = new object();
        private readonly Dictionary<ServiceType, IService> m_Services = new Dictionary<ServiceType, IService>();

        /// <summary>
        /// True once InitializeAll has run.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// The service registered under type, or null.
        /// </summary>
        public object this[ServiceType type]
        {
            get
            {
                TryGet(type, out var service);
                return service;
            }
        }

        public bool TryGet(ServiceType type, out object service)
        {
            lock (m_Lock)
            {
                var found = m_Services.TryGetValue(type, out var s);
                service = s;
                return found;
            }
        }

        /// <summary>
        /// Removes service, if it is the one registered under its type.
        /// </summary>
        public void Unregister(IService service)
        {
            lock (m_Lock)
            {
                if (m_Services.TryGetValue(service.ServiceType, out var registered) && registered == service)
                {
                    m_Services.Remove(service.ServiceType);
                }
            }
        }

        public void Register(IService service)
        {
            lock (m_Lock)
            {
                m_Services[service.ServiceType] = service;
            }
            if (service is IStorageService storage)
            {
                ServiceExtensions.Settings.Follow(storage);
            }
            if (Initialized && service is IInitializableService initializable && !initializable.Initialized)
            {
                TryInitialize(initializable.Initialize, service.ServiceType.ToString());
            }
        }

        /// <summary>
        /// Initializes the services and settings not yet initialized. A service whose dependencies
        /// are not there yet stays uninitialized (or throws); it is tried again as long as another
        /// one succeeded in the previous round.
        /// </summary>
        public void InitializeAll()
        {
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (var service in Pending())
                {
                    TryInitialize(service.Initialize, service.ServiceType.ToString());
                    progress |= service.Initialized;
                }
                progress |= InitializeSettings();
            }
            Initialized = true;
            foreach (var service in Pending())
            {
                log.Warn("Service {0} could not be initialized.", service.ServiceType);
            }
        }

        /// <summary>
        /// Initializes the settings not yet initialized, again as long as another one succeeded (a
        /// setting reads others as it initializes); true when any did.
        /// </summary>
        public bool InitializeSettings()
        {
            bool any = false;
            for (bool progress = true; progress; any |= progress)
            {
                progress = false;
                foreach (var settings in ServiceExtensions.Settings.All.OfType<IInitializableSettings>().Where(s => !s.Initialized).ToList())
                {
                    TryInitialize(settings.Initialize, settings.GetTypeString());
                    progress |= settings.Initialized;
                }
            }
            return any;
        }

        private List<IInitializableService> Pending()
        {
            lock (m_Lock)
            {
                return m_Services.Values.Distinct().OfType<IInitializableService>().Where(s => !s.Initialized).ToList();
            }
        }

        private static void TryInitialize(Action initialize, string name)
        {
            try
            {
                initialize();
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Initializing {0} failed.", name);
            }
        }
    }

    /// <summary>
    /// The settings objects, each under every SettingsType it fills. Changes to a setting mark its
    /// store levels (its StoreIn attribute) as modified until that level is saved or loaded again;
    /// a setting without a level is saved nowhere and marks nothing.
    /// </summary>
    public class SettingsCollection : INotifyPropertyChanged
    {
        private readonly object m_Lock = new object();
        private readonly Dictionary<SettingsType, ISettings> m_Settings = new Dictionary<SettingsType, ISettings>();
        private StoreIn m_Modified;
        private IStorageService m_Storage;

        public event PropertyChangedEventHandler PropertyChanged;

        public ISettings this[SettingsType type]
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Settings.TryGetValue(type, out var settings) ? settings : null;
                }
            }
        }

        public bool IsModified
        {
            get { lock (m_Lock) { return m_Modified != StoreIn.None; } }
        }

        public bool IsModifiedJob
        {
            get { lock (m_Lock) { return m_Modified.HasFlag(StoreIn.Job); } }
        }

        public bool IsModifiedSystem
        {
            get { lock (m_Lock) { return m_Modified.HasFlag(StoreIn.System); } }
        }

        /// <summary>
        /// The settings that are ready to use: those that need no initialization and those already
        /// initialized.
        /// </summary>
        public IEnumerable<ISettings> InitializedSettings
        {
            get { return All.Where(s => !(s is IInitializableSettings i) || i.Initialized).ToList(); }
        }

        internal IEnumerable<ISettings> All
        {
            get { lock (m_Lock) { return m_Settings.Values.Distinct().ToList(); } }
        }

        public void Add(ISettings settings)
        {
            lock (m_Lock)
            {
                foreach (var type in settings.Types)
                {
                    if (m_Settings.TryGetValue(type, out var old) && !ReferenceEquals(old, settings))
                    {
                        old.PropertyChanged -= OnSettingsChanged;
                    }
                    m_Settings[type] = settings;
                }
            }
            settings.PropertyChanged -= OnSettingsChanged;
            settings.PropertyChanged += OnSettingsChanged;
        }

        public void Remove(ISettings settings)
        {
            lock (m_Lock)
            {
                foreach (var type in m_Settings.Where(p => ReferenceEquals(p.Value, settings)).Select(p => p.Key).ToList())
                {
                    m_Settings.Remove(type);
                }
            }
            settings.PropertyChanged -= OnSettingsChanged;
        }

        /// <summary>
        /// Marks the settings of a store level as modified, so they are saved again.
        /// </summary>
        public void Invalidate(StoreIn level)
        {
            SetModified(level, true);
        }

        /// <summary>
        /// Marks the settings of a store level as unmodified, so they count as saved (the changes are dropped).
        /// </summary>
        public void Validate(StoreIn level)
        {
            SetModified(level, false);
        }

        /// <summary>
        /// The store level of a settings type: its own or an inherited StoreIn attribute; None when
        /// it has none.
        /// </summary>
        public static StoreIn GetStoreIn(Type settingsType)
        {
            return settingsType.GetCustomAttribute<StoreInAttribute>(true)?.StoreIn ?? StoreIn.None;
        }

        /// <summary>
        /// Saving or loading a level leaves it unmodified.
        /// </summary>
        internal void Follow(IStorageService storage)
        {
            m_Storage = storage;
            storage.JobSave += s => SetModified(StoreIn.Job, false);
            storage.JobLoad += s => SetModified(StoreIn.Job, false);
            storage.SystemSave += s => SetModified(StoreIn.System, false);
            storage.SystemLoad += s => SetModified(StoreIn.System, false);
            storage.OrderSave += s => SetModified(StoreIn.Order, false);
            storage.OrderLoad += s => SetModified(StoreIn.Order, false);
            storage.RollSave += s => SetModified(StoreIn.Roll, false);
            storage.RollLoad += s => SetModified(StoreIn.Roll, false);
        }

        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Values set while settings are being loaded are no change by the user.
            if (m_Storage != null && m_Storage.IsDeserializing != SerializationState.No)
            {
                return;
            }
            SetModified(GetStoreIn(sender.GetType()), true);
        }

        private void SetModified(StoreIn level, bool modified)
        {
            bool wasModified = IsModified, wasJob = IsModifiedJob, wasSystem = IsModifiedSystem;
            lock (m_Lock)
            {
                // Levels are flags: a setting stored in Both marks the job and the system.
                m_Modified = modified ? m_Modified | level : m_Modified & ~level;
            }
            if (wasJob != IsModifiedJob)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModifiedJob)));
            }
            if (wasSystem != IsModifiedSystem)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModifiedSystem)));
            }
            if (wasModified != IsModified)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
            }
        }
    }
}
