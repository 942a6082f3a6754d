using System;
using System.Windows.Threading;
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts.IO;

namespace TubeScan.Services
{
    /// <summary>
    /// Loading of jobs: loads the job QLink Connect names (JobLoad, an order position of another
    /// template) and tells the features (distance monitoring, the feature services) that a job has
    /// finished loading, once the storage service has loaded the system and job settings.
    /// </summary>
    class JobService : IJobService, IInitializableService
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private IStorageService m_StorageService;
        /// <summary>The dispatcher of the thread that made the service (the start's), where the jobs load.</summary>
        private readonly Dispatcher m_MainDispatcher = Dispatcher.CurrentDispatcher;

        public JobService()
        {
            this.Register();
        }

        public bool Initialized => m_StorageService != null;

        public ServiceType ServiceType => ServiceType.Job;

        /// <summary>
        /// Raised after each load of the settings; the live view is to be restarted, as it shows
        /// the repeat and lanes of the job that was loaded.
        /// </summary>
        public event Action<bool> JobLoadFinished = restartLiveView => { };

        /// <summary>The main window (it sets itself when it is made).</summary>
        public System.Windows.Forms.Form TubeScanMainForm { get; set; }

        public void Initialize()
        {
            if (Initialized) return;
            m_StorageService = ServiceExtensions.Services[ServiceType.Storage] as IStorageService;
            if (m_StorageService != null)
            {
                m_StorageService.AfterLoad += OnAfterLoad;
                if (ServiceExtensions.Services[ServiceType.QLinkConnect] is IQLinkConnectNotificationService connect)
                    connect.LoadTemplateRequest += OnLoadTemplateRequest;
            }
        }

        /// <summary>
        /// Makes the named job the current one (blank and default names are the default job) and loads
        /// it; the hot folder asks from its own thread, so this runs on the main dispatcher.
        /// </summary>
        private void OnLoadTemplateRequest(string jobName)
        {
            m_MainDispatcher.InvokeAndWait(() =>
            {
                m_StorageService.CurrentJobName = jobName;
                LoadCurrentJob(false);
            });
        }

        /// <summary>
        /// Loads the current job's settings through Core.ReInitFromDirectory, at the start with new
        /// production data; a later load keeps the production data, which follows the job load itself.
        /// </summary>
        internal static void LoadCurrentJob(bool createProductionData)
        {
            try
            {
                Brilato.Core.Core.ReInitFromDirectory(createProductionData);
            }
            catch (TypeLoadException e)
            {
                // No WPF here: the old SystemSettings.xml shape holds WPF-typed settings, so the
                // migration and what follows it do not run; the settings load here instead.
                log.Info("No WPF here, so no migration of old settings: {0}", e.Message);
                ((IStorageService)ServiceExtensions.Services[ServiceType.Storage]).Load();
                // The main image memory, sized from them, as ReInitFromDirectory does after its load.
                Brilato.Core.Core.ReinitMainMemory();
            }
        }

        private void OnAfterLoad(IStorage system, IStorage job)
        {
            JobLoadFinished(true);
        }
    }
}
