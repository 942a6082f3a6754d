/*
 * Keeps the storage objects for system, job, order and roll settings, and raises load and save
 * events that subscribers use to read from or write to them. Job storage follows CurrentJobName,
 * where the name DEFAULT_JOB stands for the configuration folder. OrderChanged and RollChanged
 * save the old storage, invalidate it and load the new one. Load raises system handlers and then
 * job handlers in subscription order, while saves raise job handlers and then system handlers in
 * reverse order. While a raise runs, IsDeserializing or IsSerializing names its scope, and the
 * value returns to None afterward.
 */
using System;
using System.IO;
using System.Linq;
using AuxiliaryFunctions.IO;
using NLog;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeResources;
using TubeSystem.Objects.Orders;
using IRollTicket = TubeSystem.Objects.Orders.IRollTicket;
using TubeSystem.Workflow.NetCounters;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Services
{
    /// <summary>
    /// provides roll / storage functionality
    /// </summary>
    public class StorageService : IStorageService
    {

        #region events
        /// <summary>
        /// Each event starts with an empty handler, so raising it never meets a null delegate; that
        /// handler is also the first entry in each invocation list.
        /// </summary>
        public event Action<IStorage> JobLoad = a => { };
        public event Action<IStorage> JobSave = a => { };
        public event Action<IStorage> OrderSave = a => { };
        public event Action<IStorage> OrderLoad = a => { };
        public event Action<IStorage> RollLoad = a => { };
        public event Action<IStorage> RollSave = a => { };
        public event Action<IStorage> SystemLoad = a => { };
        public event Action<IStorage> SystemSave = a => { };
        public event Action<IStorage, IStorage> JobNameChanged = (a, b) => { };
        public event Action<IStorage, IStorage> BeforeLoad = (a, b) => { };
        public event Action<IStorage, IStorage> AfterLoad = (a, b) => { };
        public event Action<IStorage, IStorage> BeforeSave = (a, b) => { };
        public event Action<IStorage, IStorage> AfterSave = (a, b) => { };
        #endregion
        #region member
        private Storage rollStorage;
        private Storage systemStorage;
        private Storage orderStorage;
        private SerializationState m_SerializationState;
        private SerializationState m_DeserializationState;
        /// <summary>
        /// The literal DEFAULT_JOB marks that no job is loaded. Several properties map it to the
        /// configuration folder or to a display text.
        /// </summary>
        private string m_CurrentJobName = "DEFAULT_JOB";
        /// <summary>
        /// Seeded with the default job so that JobStorage has a cache entry to compare against
        /// before any job is set.
        /// </summary>
        private Storage m_JobStorageCache = new Storage(new ArticleStorageEventArgs(Directories.PathConfig, "DEFAULT_JOB", StoreIn.Job));
        #endregion
        #region ctor

        public StorageService()
        {
            this.Register();
        }

        #endregion
        #region prop
        /// <summary>
        /// True once the production data singleton exists.
        /// </summary>
        public bool ConfigPreinitialized => tsProductionData.Instance != null;

        public ServiceType ServiceType => ServiceType.IO_StorageService;
        public IStorage RollStorage => rollStorage;
        public IStorage SystemStorage => systemStorage;
        public IStorage OrderStorage => orderStorage;

        public SerializationState IsDeserializing => m_DeserializationState;

        public SerializationState IsSerializing => m_SerializationState;

        public IStorage JobStorage
        {
            get
            {
                string jobName = this.CurrentJobName;
                // Reuses the cached storage while its article ID still equals the job name, so
                // repeated reads return the same object.
                if ((m_JobStorageCache.Info as ArticleStorageEventArgs).ArticleID == jobName)
                    return m_JobStorageCache;

                // A named job such as A lives in folder A under the jobs path, and the default job
                // uses the configuration folder.
                string path = jobName != "DEFAULT_JOB" ? Path.Combine(Directories.PathJobs, jobName) : Directories.PathConfig;
                return m_JobStorageCache = new Storage(new ArticleStorageEventArgs(path, jobName, StoreIn.Job));
            }
        }

        public bool JobIsLoaded => this.CurrentJobName != "DEFAULT_JOB";
        public string CurrentJobDirectory
        {
            get
            {
                string jobName = this.CurrentJobName;
                if (jobName == "DEFAULT_JOB") 
                    return Directories.PathConfig;
                return System.IO.Path.Combine(Directories.PathJobs, jobName);
            }
        }
        public string CurrentDisplayJobName
        {
            get
            {
                string name = this.CurrentJobName;
                // The display name is empty for the default job, while the report name below uses
                // the UserMessages default text.
                return name == "DEFAULT_JOB" ? string.Empty : name;
            }
        }
        public string CurrentReportJobName
        {
            get
            {
                string name = this.CurrentJobName;
                return name == "DEFAULT_JOB" ? UserMessages.DEFAULT_JOB : name;
            }
        }

        public string CurrentJobName
        {
            get => m_CurrentJobName;
            set
            {
                // Blank input, the UserMessages default text and DEFAULT_JOB in any letter case
                // all collapse to DEFAULT_JOB, so setting any of them while on the default job
                // raises nothing.
                if (string.IsNullOrWhiteSpace(value) || UserMessages.DEFAULT_JOB.Equals(value, StringComparison.CurrentCultureIgnoreCase) || "DEFAULT_JOB".Equals(value, StringComparison.CurrentCultureIgnoreCase))
                    value = "DEFAULT_JOB";
                if (m_CurrentJobName != value)
                {
                    // The old storage is read before the name changes and the new one after,
                    // because JobStorage is keyed on the current name; in the other order the
                    // handler would receive the same storage twice.
                    IStorage old = this.JobStorage;
                    m_CurrentJobName = value;
                    IStorage newS = this.JobStorage;
                    JobNameChanged(old, newS);
                }
            }
        }

        public bool UsingDefaultJob => CurrentJobName == "DEFAULT_JOB";

        public bool Initialized { get; private set; }

        #endregion
        #region methods
        /// <summary>
        /// Initializes the service.
        /// </summary>
        public void Initialize()
        {
            // Roll storage starts on the empty ticket, and order storage stays null until the
            // first OrderChanged.
            rollStorage       = new Storage(new RollStorageEventArgs(RollTicket.Empty));
            systemStorage     = new Storage(new StorageEventArgs(Directories.PathConfig, StoreIn.System));
            Initialized = true;
        }
        public void OrderChanged(IOrder newOrder)
        {
            if (OrderStorage != null)
            {
                try
                {
                    // The outgoing order is saved before it is marked invalid. The finally block
                    // marks it invalid even when a save handler throws, and in that case the new
                    // order is not loaded.
                    FireOrderSave(orderStorage);
                }
                finally
                {
                    orderStorage.IsValid = false;
                }
            }
            // The new order must not be null, since its directory is read here.
            orderStorage = new Storage(new OrderStorageEventArgs(newOrder.Directory, newOrder));
            FireOrderLoad(orderStorage);
        }
        public void RollChanged(IRollTicket newTicket)
        {
            try
            {
                // Requires Initialize to have run, because the current roll storage is saved and
                // invalidated without a null check.
                FireRollSave(rollStorage);
            }
            finally
            {
                rollStorage.IsValid = false;
            }
            // A null ticket loads the empty ticket instead, so roll storage is never null after
            // Initialize.
            if (newTicket == null)
                rollStorage = new Storage(new RollStorageEventArgs(RollTicket.Empty));
            else
                rollStorage = new Storage(new RollStorageEventArgs(newTicket));
            FireRollLoad(rollStorage);
        }
        public void Load()
        {
            // Before and After handlers receive the same storage pair, and system settings load
            // before job settings.
            BeforeLoad(this.SystemStorage, this.JobStorage);
            FireSystemLoad(this.SystemStorage);
            FireJobLoad(this.JobStorage);
            AfterLoad(this.SystemStorage, this.JobStorage);
        }

        public void Save()
        {
            // Archiving runs before the new save writes anything.
            SettingsArchiver.ArchiveAndClean();

            this.Save(this.SystemStorage, this.JobStorage);
        }
        private void Save(IStorage system, IStorage job)
        {
            log.Info("Saving all settings");
            BeforeSave(system, job);
            LogManager.Flush();
            StatusMessageService?.SetActivityStatus(ActivityStatus.Store);


            // SaveTicks only moves forward: if the clock reads earlier than the stored value, for
            // example after a clock change, the stored value is kept.
            if (Settings[SettingsType.EnvironmentSettings] as IEnvironmentSettings is IEnvironmentSettings envs)
            {
                long ticks = DateTime.UtcNow.Ticks;
                if (ticks > envs.SaveTicks)
                    envs.SaveTicks = ticks;
            }
            // Job handlers run before system handlers. If a handler throws, the activity status is
            // not reset and AfterSave is not raised.
            FireJobSave(job);
            FireSystemSave(system);


            StatusMessageService?.ResetActivityStatus();
            AfterSave(system, job);
            log.Info("All settings saved.");
        }
        public void Backup(string folder, string jobName, string jobFolder = null)
        {
            // Writes to separate storages in the target folder, placing job data in jobFolder when
            // one is given, with CreateBackup turned off on both.
            var jobStorage = new Storage(new ArticleStorageEventArgs(jobFolder ?? folder, jobName, StoreIn.Job)) { CreateBackup = false };
            var systemStorage = new Storage(new StorageEventArgs(folder, StoreIn.System)) { CreateBackup = false };
            try
            {
                // The modified flags are read before saving, and after the backup write only the
                // stores that were already modified are invalidated.
                bool isModifiedJob = Settings.IsModifiedJob;
                bool isModifiedSystem = Settings.IsModifiedSystem;
                Save(systemStorage, jobStorage);
                if (isModifiedJob)
                    Settings.Invalidate(StoreIn.Job);
                if (isModifiedSystem)
                    Settings.Invalidate(StoreIn.System);
            }
            finally
            {
                // Both backup storages are marked invalid whether or not the save succeeded.
                jobStorage.IsValid = false;
                systemStorage.IsValid = false;
            }
        }

        public IStorage GetStorage(string path, string jobName)
        {
            // The default job maps to a system-type storage at the given path rather than to a job
            // storage.
            if (jobName == "DEFAULT_JOB")
                return new Storage(new StorageEventArgs(path, StoreIn.System));

            return new Storage(new ArticleStorageEventArgs(path, jobName, StoreIn.Job));
        }

        public void FireJobLoad(IStorage storage)
        {
            // The state is set only while the handlers run and is reset in finally, so
            // IsDeserializing reads Job only during this call, even if a handler throws.
            m_DeserializationState = SerializationState.Job;
            try
            {
                JobLoad(storage);
            }
            finally
            {
                m_DeserializationState = SerializationState.None;
            }

        }

        public void FireOrderLoad(IStorage storage)
        {
            m_DeserializationState = SerializationState.Order;
            try
            {
                OrderLoad(storage);
            }
            finally
            {
                m_DeserializationState = SerializationState.None;
            }
        }
        public void FireRollLoad(IStorage storage)
        {
            m_DeserializationState = SerializationState.Roll;
            try
            {
                RollLoad(storage);
            }
            finally
            {
                m_DeserializationState = SerializationState.None;
            }

        }

        public void FireSystemLoad(IStorage storage)
        {
            m_DeserializationState = SerializationState.System;

            try
            {
                SystemLoad(storage);
            }
            finally
            {
                m_DeserializationState = SerializationState.None;
            }

        }


        public void FireJobSave(IStorage storage)
        {
            // Follows the same pattern for saving, except that ReverseCall runs the handlers in
            // reverse subscription order.
            m_SerializationState = SerializationState.Job;
            try
            {
                ReverseCall(JobSave, storage);
            }
            finally
            {
                m_SerializationState = SerializationState.None;
            }
        }

        public void FireOrderSave(IStorage storage)
        {
            m_SerializationState = SerializationState.Order;
            try
            {
                ReverseCall(OrderSave, storage);
            }
            finally
            {
                m_SerializationState = SerializationState.None;
            }
        }
        public void FireRollSave(IStorage storage)
        {
            m_SerializationState = SerializationState.Roll;
            try
            {
                ReverseCall(RollSave, storage);
            }
            finally
            {
                m_SerializationState = SerializationState.None;
            }

        }

        public void FireSystemSave(IStorage storage)
        {
            m_SerializationState = SerializationState.System;
            try
            {
                ReverseCall(SystemSave, storage);
            }
            finally
            {
                m_SerializationState = SerializationState.None;
            }
        }

        /// <summary>
        /// rationale: objects should be notified in inverse order of subscription
        /// </summary>
        private static void ReverseCall(Action<IStorage> multicast, IStorage arg)
        {
            // Later subscribers are called first and the empty default handler last. DynamicInvoke
            // wraps a handler's exception in TargetInvocationException, and the remaining handlers
            // are then not called.
            foreach (Delegate item in multicast.GetInvocationList().Reverse<Delegate>())
            {
                item.DynamicInvoke(new object[] { arg });
            }
        }
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();
        static IStatusMessageService StatusMessageService => ServiceExtensions.Services[ServiceType.Core_StatusMessageService] as IStatusMessageService;
        #endregion

    }
}
