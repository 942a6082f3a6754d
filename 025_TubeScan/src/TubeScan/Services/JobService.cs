using System;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeContracts.IO;

namespace TubeScan.Services
{
    /// <summary>
    /// Loading of jobs: tells the features (distance monitoring, the feature services) that a job has
    /// finished loading, once the storage service has loaded the system and job settings.
    /// </summary>
    class JobService : IJobService, IInitializableService
    {
        private IStorageService m_StorageService;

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
                m_StorageService.AfterLoad += OnAfterLoad;
        }

        private void OnAfterLoad(IStorage system, IStorage job)
        {
            JobLoadFinished(true);
        }
    }
}
