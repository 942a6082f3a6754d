/*
 * Watches registered settings objects and records each property change to NLog and to up to three
 * CSV logs: system, user (job) and current roll. Initialize resolves six dependencies from the
 * service registry. Once all are present, it opens the logs and subscribes to order, storage and
 * settings events. Start then allows settings to register and replays the ones already
 * initialized. For each registered settings type it keeps a logger and a reflection-built baseline
 * copy, which is diffed against the live object on PropertyChanged and then updated. Separate
 * clones per settings type are served by GetSnapshot under a lock. Roll changes, job loads, saves
 * and renames archive, close, reopen or flush the log files.
 */
using AuxiliaryFunctions;
using CsvHelper;
using CsvHelper.Configuration;
using NLog;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.Infrastructure.Observables;
using TubeContracts.Inspection.RollCounter;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeHardware;
using TubeScan.Settings.Logging;
using TubeSystem.Workflow;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace TubeScan
{
    class SettingsLogger : IInitializableService, ISettingsLogger
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by the settings' main type: its named logger and the baseline copy that changes
        /// are compared against. Entries are added on registration and removed on unregistration.
        /// </summary>
        private Dictionary<SettingsType, (Logger logger, ISettings settings)> m_DataCache = new Dictionary<SettingsType, (Logger, ISettings)>();

        private ISettingsService m_SettingsService;
        private IRollCounterReadService m_RollCounterService;
        private IQLinkProductionService m_QLinkProductionService;
        private IPdfReportSettings m_ReportSettings;
        private IStorageService m_StorageService;
        private IOrderService m_OrderService;

        private const string SETTINGS_LOG_FILE = "SettingsLog.csv";
        private const string USER_SETTINGS_LOG_FILE = "UserSettingsLog.csv";
        private const string SYSTEM_SETTINGS_LOG_FILE = "SystemSettingsLog.csv";

        private CSVFile m_SystemLog;
        private CSVFile m_UserLog;
        private CSVFile m_RollLog;

        /// <summary>
        /// Clones returned by GetSnapshot; one clone can be stored under several SettingsType keys.
        /// Reads and writes take m_SnapshotLock.
        /// </summary>
        private Dictionary<SettingsType, ISettings> m_Snapshots = new Dictionary<SettingsType, ISettings>();
        private object m_SnapshotLock = new object();

        /// <summary>
        /// Set by Start; until then OnSettingRegistered ignores every settings object.
        /// </summary>
        private bool m_started;

        public SettingsLogger()
        {
            this.Register();
        }

        public bool Initialized
        {
            // True only when all six dependencies resolved to the expected interfaces.
            get { return m_SettingsService != null && m_RollCounterService != null && m_QLinkProductionService != null && m_ReportSettings != null && m_StorageService != null && m_OrderService != null; }
        }

        public ServiceType ServiceType
        {
            get { return ServiceType.SettingsLoggerService; }
        }

        public void Initialize()
        {
            // Once fully initialized, later calls return here, so files are opened and events
            // subscribed only once.
            if (Initialized) return;

            m_SettingsService = ServiceExtensions.Services[ServiceType.SettingsService] as ISettingsService;
            m_RollCounterService = ServiceExtensions.Services[ServiceType.RollCounterReadService] as IRollCounterReadService;
            m_QLinkProductionService = ServiceExtensions.Services[ServiceType.QLinkProductionService] as IQLinkProductionService;
            m_ReportSettings = ServiceExtensions.Settings[SettingsType.ReportSettings] as IPdfReportSettings;
            m_StorageService = ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
            m_OrderService = ServiceExtensions.Services[ServiceType.OrderService] as IOrderService;

            // If any dependency is missing, no file is opened and no event is subscribed; a later
            // call tries again.
            if (Initialized)
            {
                m_SystemLog = new CSVFile(Path.Combine(m_StorageService.SystemStorage.Info.Directory, SYSTEM_SETTINGS_LOG_FILE));
                m_UserLog = new CSVFile(Path.Combine(m_StorageService.JobStorage.Info.Directory, USER_SETTINGS_LOG_FILE));
                m_RollLog = new CSVFile(Path.Combine(m_StorageService.RollStorage.Info.Directory, SETTINGS_LOG_FILE));

                m_OrderService.RollChanged += OnNewRollCreated;

                m_StorageService.BeforeLoad += OnBeforeLoad;
                m_StorageService.AfterLoad += OnAfterLoad;
                m_StorageService.AfterSave += OnAfterSave;
                m_StorageService.JobNameChanged += OnJobNameChanged;

                m_SettingsService.RegisteredEvent += OnSettingRegistered;
                m_SettingsService.UnregisteredEvent += OnSettingsUnregistered;
            }
        }

        

        public void Start()
        {
            m_started = true;

            // Settings registered before Start were ignored by OnSettingRegistered, so they are
            // replayed here.
            foreach (var initializedSetting in m_SettingsService.InitializedSettings)
            {
                OnSettingRegistered(initializedSetting);
            }
        }

        public ISettings GetSnapshot(SettingsType setting)
        {
            lock (m_SnapshotLock)
            {
                if (m_Snapshots.TryGetValue(setting, out var value))
                {
                    return value;
                }
                
                // On a cache miss the live setting is cloned from the settings service.
                var s = m_SettingsService[setting];
                if(s != null)
                {
                    var clone = CreateClone(s);
                    // The clone is cached only for types tracked in m_DataCache. Untracked
                    // settings get a new clone on every call, and settings that cannot be cloned
                    // return null.
                    if (clone != null && m_DataCache.ContainsKey(s.GetMainType()))
                    {
                        m_Snapshots[setting] = clone;
                    }

                    return clone;
                }
            }

            // Reached when the settings service has no entry for the requested type.
            return null;
        }

        //Archieve roll logs on roll change
        private void OnNewRollCreated(IRollTicket newRoll, IRollTicket oldRoll, bool inProduction)
        {
            // The non-short-circuit & evaluates both operands. Archiving happens only for a
            // non-empty roll while in production.
            if (!newRoll.IsEmpty & inProduction)
            {
                var settingsSystemBackupDirectory = Path.Combine(m_StorageService.RollStorage.Info.Directory, "Settings", "System");
                var settingsUserBackupDirectory = Path.Combine(m_StorageService.RollStorage.Info.Directory, "Settings", m_StorageService.CurrentJobName);

                m_StorageService.Backup(settingsSystemBackupDirectory, m_StorageService.CurrentJobName, settingsUserBackupDirectory);

                // Case-insensitive match for names ending in ".User.xml", "UserSettingsLog.csv" or
                // "ZonePixelMap.png". It is passed with the system backup directory only; the user
                // directory gets null.
                var regex = new Regex(
                    @"\.User\.xml$|" + 
                    Regex.Escape(USER_SETTINGS_LOG_FILE) + @"$|" +
                    Regex.Escape("ZonePixelMap.png")+@"$",
                    RegexOptions.IgnoreCase);

                SettingsArchiver.Archive(m_StorageService.RollStorage.Info.Directory, false, "Settings", null, string.Empty,
                    (settingsSystemBackupDirectory, regex),
                    (settingsUserBackupDirectory, null)
                );

                // Both temporary backup directories are deleted recursively once the archive is
                // made.
                Directory.Delete(settingsSystemBackupDirectory, true);
                Directory.Delete(settingsUserBackupDirectory, true);
            }

            // The roll log is reopened on every roll change, not only after archiving. If opening
            // fails it stays null, and later writes to it are skipped through the null-conditional
            // calls.
            m_RollLog?.Dispose();
            try
            {
                m_RollLog = new CSVFile(Path.Combine(m_StorageService.RollStorage.Info.Directory, SETTINGS_LOG_FILE));
            }
            catch (Exception e)
            {
                log.Warn(e, "Couldn't create settings log file. Settings won't be logged.");
                m_RollLog = null;
            }

            
        }
       
        private void OnBeforeLoad(IStorage sys, IStorage job)
        {
            // Closes the user and system logs before a load. Records logged until OnAfterLoad
            // reach only NLog and the roll log.
            m_UserLog?.Dispose();
            m_UserLog = null;
            m_SystemLog?.Dispose();
            m_SystemLog = null;
        }

        private void OnAfterSave(IStorage sys, IStorage job)
        {
            m_UserLog?.Flush();
            m_SystemLog?.Flush();
            m_RollLog?.Flush();
        }

        private void OnAfterLoad(IStorage sys, IStorage job)
        {
            var userLogFile = Path.Combine(job.Info.Directory,  USER_SETTINGS_LOG_FILE);
            var systemLogFile = Path.Combine(sys.Info.Directory, SYSTEM_SETTINGS_LOG_FILE);

            // The user log always starts afresh after a load. The system log is deleted only when
            // job and system share one directory.
            if (File.Exists(userLogFile))
            {
                File.Delete(userLogFile);
            }

            if (job.Info.Directory == sys.Info.Directory && File.Exists(systemLogFile))
            {
                File.Delete(systemLogFile);
            }
            
            // For a file that was just deleted, the new CSVFile writes a header and a start
            // comment again.
            m_SystemLog = new CSVFile(systemLogFile);
            m_UserLog = new CSVFile(userLogFile);
        }

        private void OnJobNameChanged(IStorage old, IStorage @new)
        {
            // The user log moves to the directory of the renamed job.
            m_UserLog?.Dispose();
            m_UserLog = new CSVFile(Path.Combine(@new.Info.Directory,  USER_SETTINGS_LOG_FILE));
        }

        private void OnSettingsUnregistered(ISettings obj)
        {
            if (obj is INotifyPropertyChanged notifyMe)
            {
                // Only the change subscription is removed. Clones already in m_Snapshots stay
                // until overwritten.
                notifyMe.PropertyChanged -= OnSettingsChanged; ;
            }

            // Remove returns false without error when the type was never registered.
            m_DataCache.Remove(obj.GetMainType());
        }

        private void OnSettingRegistered(ISettings obj)
        {
            // Ignored before Start; Start replays these settings later.
            if (m_started == false) return;

            // Tracks only settings that raise PropertyChanged, carry a StoreIn attribute and are
            // not Simulation.
            if (obj is INotifyPropertyChanged notifyMe && obj.GetType().GetCustomAttributes<StoreInAttribute>().Any() && obj.GetMainType() != SettingsType.Simulation)
            {
                //Create Logger for the setting
                Logger settingsLogger = LogManager.GetLogger(typeof(SettingsLogger).FullName + "." + obj.GetType().Name);

                //Create snapshot and register it in the dictionary
                var snapshot = CreateSnapshot(obj);
                // Dictionary.Add throws if the same main type is registered twice without an
                // unregistration in between.
                m_DataCache.Add(obj.GetMainType(), (settingsLogger, snapshot));

                // A separate clone for GetSnapshot, so callers never receive the baseline copy
                // used for diffing.
                SetSnapshot(CreateClone(obj));

                //Create Subscription Logger for the setting
                var properties = obj.GetType().GetProperties();

                // Generic properties implementing IObservableDictionary or
                // INotifyCollectionChanged get a subscription logger from ObservableLoggerFactory,
                // which is given the same baseline copy and logger.
                foreach (var p in properties)
                {
                    var t = p.PropertyType;
                    if (t.IsGenericType)
                    {
                        if (t.GetInterfaces().Any(i =>
                        i == typeof(IObservableDictionary)
                        || i == typeof(System.Collections.Specialized.INotifyCollectionChanged)))
                        {
                            ObservableLoggerFactory.CreateSubscriptionLogger(obj, snapshot, p, settingsLogger);
                        }
                    }
                }

                //Register delegate for saving initial values in the archive
                notifyMe.PropertyChanged += OnSettingsChanged;
            }
        }

        private ISettings CreateSnapshot(ISettings obj)
        {
            // Builds a new instance, allowing a non-public constructor. Reflection.AssignFromOther
            // then copies values except "Item", as its comment says.
            var snapshot = (ISettings)Activator.CreateInstance(obj.GetType(), true);
            Reflection.AssignFromOther(obj, snapshot, "Item"); //Copy settings value but not the index value

            return snapshot;
        }

        private ISettings CreateClone(ISettings obj)
        {
            // Prefers ICloneable, falls back to FillClone on a new instance, and returns null when
            // neither applies.
            if (obj is ICloneable cloneMe)
            {
                return (ISettings)cloneMe.Clone();
            }
            else if (obj.IsClonableUsingItself())
            {
                var clone = (ISettings)Activator.CreateInstance(obj.GetType(), true);
                clone.FillClone(obj);
                return clone;
            }

            return null;
        }

        private void SetSnapshot(ISettings snapshot)
        {
            if(snapshot != null)
            {
                lock (m_SnapshotLock)
                {
                    // One clone serves every type the settings object declares in Types.
                    foreach (var type in snapshot.Types)
                    {
                        m_Snapshots[type] = snapshot;
                    }
                }
            }

        }

        //Details
        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is ISettings s)
            {
                // The Dictionary indexer throws KeyNotFoundException when the sender's main type
                // was never registered here.
                var data = m_DataCache[s.GetMainType()];

                // The GetSnapshot clone is refreshed on every change notification, before any
                // record is built.
                SetSnapshot(CreateClone(s));

                // Either the one named property or, for an empty name, every loggable property.
                var properties = GetProperties(sender, e.PropertyName);

                foreach (var prop in properties)
                {
                    bool logChange = CanLogWithChange(prop);

                    // Before the settings report initialized, nothing is recorded, but the
                    // baseline below is still updated. Values set during initialization therefore
                    // become the baseline without being logged.
                    if (s.IsInitialized())
                    {
                        var rec = GetRecord(s, data.settings, prop, logChange);
                        Log(rec, data.logger);
                    }

                    if (logChange)
                    {
                        try
                        {
                            // Copies the new value into the baseline, so the next change is
                            // compared against it. Only value-like properties are copied;
                            // collections keep their baseline.
                            Reflection.AssignProperty(s, data.settings, prop.Name);
                        }
                        catch (Exception exc)
                        {
                            // A failed copy is only warned about. The old baseline stays, so the
                            // same change can be reported again.
                            log.Warn(exc, "Could not set new value after property changed for logging archive.");
                        }
                    }
                }
            }
        }

        private void Log(Record r, Logger log)
        {
            // GetRecord returns null when nothing changed, so nothing is logged.
            if (r != null)
            {
                r.Log(log);

                // User changes go to the user and roll logs, and system changes to the system and
                // roll logs. Any other StoreType reaches only NLog.
                switch (r.StoreType)
                {
                    case StoreIn.User:
                        m_UserLog?.Write(r);
                        m_RollLog?.Write(r);
                        break;
                    case StoreIn.System:
                        m_SystemLog?.Write(r);
                        m_RollLog?.Write(r);
                        break;
                }


            }
        }

        #region PropertyChanged handling        
        
        private IEnumerable<PropertyInfo> GetProperties(object sender, string propertyName)
        {
            if (sender == null)
            {
                yield break;
            }

            // A named property yields at most that one property, and only if it is loggable.
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                var p = sender.GetType().GetProperty(propertyName);
                if (CanLog(p))
                {
                    yield return p;
                }

                yield break;
            }

            // A null or blank name means all properties may have changed, so every public instance
            // property is checked.
            foreach (var p in sender.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
            {
                if (CanLog(p))
                {
                    yield return p;
                }
            }
        }

        private bool CanLogWithChange(PropertyInfo p)
        {
            try
            {
                // && binds tighter than ||, so this is IConvertible OR (a parameterless ToString
                // declared on the type itself). An int passes through IConvertible. A List<T>
                // fails, because its ToString is declared on object, and is then handled by
                // CanLogWithoutChange. Any reflection exception gives false.
                return 
                    typeof(IConvertible).IsAssignableFrom(p.PropertyType) ||
                    (p.PropertyType.GetMethod("ToString", Type.EmptyTypes) != null) &&
                    (p.PropertyType.GetMethod("ToString", Type.EmptyTypes).DeclaringType == p.PropertyType);
            }
            catch
            {
                return false;
            }
        }

        private bool CanLogWithoutChange(PropertyInfo p)
        {
            try
            {
                // Enumerable properties are recorded without old or new values.
                return
                    typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType);
            }
            catch
            {
                return false;
            }
        }

        private bool CanLog(PropertyInfo p)
        {
            // Rules: the property exists, has no NoLogging attribute, is not an indexer, is
            // readable, and is writable or marked ForceLogging.
            if(p != null && p.GetCustomAttribute<NoLoggingAttribute>() == null && p.GetIndexParameters().GetLength(0) == 0 && p.CanRead && (p.CanWrite || p.GetCustomAttribute<ForceLoggingAttribute>() != null))
            {
                return CanLogWithChange(p) || CanLogWithoutChange(p); 
            }

            return false;
        }

        private Record CreateRecord(object propertyOwner, PropertyInfo prop, object old = null, object @new = null)
        {

            // Values are formatted only when at least one is given; formatting null gives "".
            // Example: old 5 and new null give "5" and "".
            var rec = new Record
            {
                FileName = propertyOwner.GetType().Name,
                PropertyName = prop.Name,
                SelectedSettingsKey = GetKey(propertyOwner),
                StoreType = prop.GetStoreType(propertyOwner),
                RepeatCount = m_RollCounterService.RepeatCount,
                RollID = m_OrderService?.CurrentRollTicket?.RollID ?? string.Empty,
                Operator = m_ReportSettings.CurrentOperator,
                Description = prop.GetDescription(),
                OldValue = (old != null || @new != null) ? string.Format("{0}", old) : string.Empty,
                NewValue = (old != null || @new != null) ? string.Format("{0}", @new) : string.Empty,     
                InProduction = m_QLinkProductionService.IsInProduction
            };

            return rec;
        }

        private string GetKey(object propertyOwner)
        {
            var prop = propertyOwner.GetType().GetProperty("SelectedSettingsKey");

            if (prop != null)
            {
                // The key is suffixed with ":" to form the prefix of QualifiedPropertyName. A null
                // key value gives just ":".
                return (string)prop.GetValue(propertyOwner)+":";
            }

            return string.Empty;
        }

        private Record GetRecord(ISettings newSettings, ISettings oldSettings, PropertyInfo propInfo, bool logChange)
        {
            // Same accessor and indexer checks as CanLog, applied again for the single property.
            if ((propInfo.CanWrite || propInfo.GetCustomAttribute<ForceLoggingAttribute>() != null) && propInfo.CanRead && propInfo.GetIndexParameters().GetLength(0) == 0)
            {
                if (logChange)
                {
                    var newValue = propInfo.GetValue(newSettings);
                    var oldValue = propInfo.GetValue(oldSettings);

                    // Compares through Equals on the new value. Both null, or old 3 and new 3,
                    // produce no record.
                    if (newValue == null && oldValue != null || newValue != null && !newValue.Equals(oldValue))
                    {
                        return CreateRecord(newSettings, propInfo, oldValue , newValue);
                    }
                }   
                else
                {
                    // Properties without value comparison get a value-less record on every
                    // notification.
                    return CreateRecord(newSettings, propInfo);
                }
            }

            return null;
        }

        #endregion
    }
}
