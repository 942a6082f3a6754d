using System;
using System.ComponentModel;
using Brilato.Licensing;
using JalbeNix.QLink.UI;
using JalbeNix.ServiceRegistry;
using TubeContracts.Hardware;
using TubeContracts.Inspection;
using TubeContracts.QLink;

namespace JalbeNix.QLink.Services
{
    /// <summary>
    /// The rewinder side of QLink (licence QLinkRewinder): when the rewinder view has synchronized
    /// with the loaded roll (QLinkRewinder.TargetSynced), the rewinder position is mapped to this
    /// system's repeat count (SyncInfo) until the roll is unloaded.
    /// </summary>
    public class QLinkRewinderService : IQLinkRewinder, IInitializableService
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private IInspectionService m_InspectionService;
        private ICameraInfoService m_CameraInfo;
        private IQLinkRewinderSyncInfo m_SyncInfo;

        public QLinkRewinderService()
        {
            ServiceExtensions.Register(this);
        }

        public event Action<IRepeatConfig, bool> RollLoaded = (r, b) => { };

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        public ServiceType ServiceType => ServiceType.QLinkRewinder;

        public bool Initialized => m_InspectionService != null;

        public IQLinkRewinderSyncInfo SyncInfo
        {
            get => m_SyncInfo;
            private set
            {
                m_SyncInfo = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(SyncInfo)));
            }
        }

        public bool IsSynced() => SyncInfo != null;

        public void Initialize()
        {
            if (Initialized) return;
            var license = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
            m_CameraInfo = ServiceExtensions.Services[ServiceType.CameraInfo] as ICameraInfoService;
            var inspectionService = ServiceExtensions.Services[ServiceType.Inspection] as IInspectionService;
            if (license == null || m_CameraInfo == null || inspectionService == null) return;
            m_InspectionService = inspectionService;
            if (license.IsQLinkRewinder())
                QLinkRewinder.TargetSynced += OnTargetSynced;
        }

        /// <summary>
        /// The rewinder leaves the roll; nothing is synchronized any more.
        /// </summary>
        public void UnloadRoll()
        {
            if (SyncInfo != null)
                SyncInfo = null;
        }

        /// <summary>
        /// What happens on the inspection side (the program ends: RewinderTerminating); no rewinder
        /// view runs beside this service, so it is only logged.
        /// </summary>
        public void NotifyUpdate(TubeSystem.Objects.NotifyAction action)
        {
            log.Info("Rewinder notified: {0}", action);
        }

        private void OnTargetSynced(RewinderDefectsData defectsData, IRollTicket roll, int syncPosition)
        {
            SyncInfo = new QLinkRewinderSyncInfo(m_InspectionService.RepeatLines, m_InspectionService.LastInspectedRepeat.RepeatIndex, m_CameraInfo.MaxCameraRepeat, syncPosition, false);
            log.Info("Rewinder synchronized with roll {0} at repeat {1} (offset {2:0.0} repeats)", roll, SyncInfo.SyncPosition, SyncInfo.RepeatOffset);
        }
    }
}
