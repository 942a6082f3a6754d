/*
 * Turns local machine events into synchronization requests for the client hot folders. Initialize
 * resolves eight dependencies from the registry. Only if all of them are present does it create
 * one MasterRequestSerializerQueue per configured client folder and subscribe to lane,
 * roll-setting, inspection, storage, roll-counter and camera events. Each handler builds a request
 * object, and Serialize hands it to every queue under a lock; nothing is queued while
 * SynchronizeClients is off. System-state requests are queued without overwrite, while lane,
 * repeat and counter requests are queued with overwrite.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Inspection;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace HotFolderExtension
{
    class HotFolderMasterService : IInitializableService
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        HotFolderExtensionSettings m_HotFolderExtensionSettings;
        ILaneService m_LaneService;
        IStatusMessageService m_StatusMessageService;
        TubeContracts.Configuration.IRollSettings m_RollSettings;
        IInspectionService m_InspectionService;
        IStorageService m_StorageService;
        IRollCounterReadService m_RollCounterService;
        TubeContracts.Hardware.ICameraInfoService m_CameraInfoService;

        public ServiceType ServiceType => HotFolderExtensionService.SERVICE_TYPE;

        /// <summary>
        /// True only when every dependency resolved. Initialize checks this before wiring anything,
        /// so a partly available registry leaves the service inactive.
        /// </summary>
        public bool Initialized
        {
            get => m_HotFolderExtensionSettings != null
                && m_LaneService != null
                && m_RollSettings != null
                && m_InspectionService != null
                && m_StatusMessageService != null
                && m_StorageService != null
                && m_RollCounterService != null
                && m_CameraInfoService != null;
        }

        static Grapevine.Server.RestServer s_server = null;

        List<MasterRequestSerializerQueue> m_Serializers = new List<MasterRequestSerializerQueue>();
        HashSet<string> m_WarnedDirectories = new HashSet<string>();
        Dictionary<(string client, string workflowRequest), DateTime> m_SentRequests = new Dictionary<(string, string), DateTime>();

        object m_Lock = new object();

        public HotFolderMasterService()
        {
            // If the registry is already up, the service initializes right away. In either case it
            // then registers itself with ServiceExtensions.
            if (Services.Initialized)
                Initialize();

            ServiceExtensions.Register(this);
        }

        public void Initialize()
        {
            m_HotFolderExtensionSettings = Settings[HotFolderExtensionService.SETTINGS_TYPE] as HotFolderExtensionSettings;
            m_LaneService = Services[SpecialtyFunctionService.SERVICE_TYPE] as ILaneService;
            m_RollSettings = Settings[TubeTypes.RollCounterSettings] as TubeContracts.Configuration.IRollSettings;
            m_InspectionService = Services[TubeTypes.InspectionService] as TubeContracts.Inspection.IInspectionService;
            m_StatusMessageService = Services[BrilatoTypes.StatusMessage] as IStatusMessageService;
            m_CameraInfoService = Services[TubeTypes.CameraInfo] as TubeContracts.Hardware.ICameraInfoService;
            m_StorageService = Services[BrilatoTypes.StorageService] as IStorageService;
            m_RollCounterService = Services[BrilatoTypes.IRollCounterReadService] as IRollCounterReadService;

            // Each call that finds all dependencies adds another queue per client folder and
            // another set of event handlers.
            if (Initialized)
            {
                foreach (var c in m_HotFolderExtensionSettings.ClientFolders)
                {
                    m_Serializers.Add(new MasterRequestSerializerQueue(c));
                }

                m_LaneService.LanesChangeFinalized += OnLanesHaveChanged;
                m_RollSettings.PropertyChanged += OnRollSettingsChanged;
                m_InspectionService.ReferenceImageRequested += OnReferenceImageRequested;
                // Only the InspectionEnabled flag of the event arguments is forwarded.
                m_InspectionService.InspectionChanged += (s, e) => OnInspectionChanged(e.InspectionEnabled);
                m_StorageService.JobLoad += OnJobLoad;
                m_RollCounterService.Reset += OnRollReset;
                m_CameraInfoService.CameraPaused += OnCameraPaused;
                m_CameraInfoService.CameraResumed += OnCameraResumed;
            }
        }

        private void OnCameraPaused(object sender, TubeContracts.Hardware.CameraStripeEventArgs obj)
        {
            // Paused camera: Camera is Normal and Reference, Inspection and Production are all
            // Disabled. The resumed handler differs only in setting Camera to Enabled.
            var systemMode = new SystemStates()
            {
                Camera = SystemState.Normal,
                Reference = SystemState.Disabled,
                Inspection = SystemState.Disabled,
                Production = SystemState.Disabled,
            };

            Serialize(systemMode, "SystemStateRequest", false);
        }

        private void OnCameraResumed(object sender, TubeContracts.Hardware.CameraStripeEventArgs obj)
        {
            var systemMode = new SystemStates()
            {
                Camera = SystemState.Enabled,
                Reference = SystemState.Disabled,
                Inspection = SystemState.Disabled,
                Production = SystemState.Disabled,
            };

            Serialize(systemMode, "SystemStateRequest", false);
        }

        private void OnRollReset()
        {
            var req = new CounterResetRequest()
            {
                Reset = true,
            };

            // nameof yields "CounterResetRequest", which is passed as the file name.
            Serialize(req, nameof(CounterResetRequest), true);
        }

        private void OnJobLoad(IStorage obj)
        {
        }

        private void OnInspectionChanged(bool enabled)
        {
            // Inspection is Enabled when switched on and Normal when switched off; every other
            // state is Disabled.
            var systemMode = new SystemStates()
            {
                Camera = SystemState.Disabled,
                Reference = SystemState.Disabled,
                Inspection = enabled ? SystemState.Enabled : SystemState.Normal,
                Production = SystemState.Disabled,
            };

            Serialize(systemMode, "SystemStateRequest", false);
        }

        private void OnReferenceImageRequested()
        {
            // A reference image request enables the camera and marks Reference as Requested.
            var systemMode = new SystemStates()
            {
                Camera = SystemState.Enabled,
                Reference = SystemState.Requested,
                Inspection = SystemState.Disabled,
                Production = SystemState.Disabled,
            };

            Serialize(systemMode, "SystemStateRequest", false);
        }

        private void OnLanesHaveChanged()
        {
            var lanes = m_LaneService.GetWebLanes();

            // The offset is the left edge of the first lane, and Lanes lists the widths in lane
            // order. For example, lanes starting at 10 mm with widths 100 and 120 mm send offset
            // 10 and lanes [100, 120]. An empty lane list throws at lanes[0].
            var req = new LaneChangeRequest()
            {
                LaneOffset = lanes[0].LeftMM,
                Lanes = lanes.Select(lane => lane.WidthMM).ToArray()
            };

            Serialize(req, nameof(LaneChangeRequest), true);
        }

        private void OnRollSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            // Only changes to repeat height or images per lane trigger a request. Both current
            // values are sent together, whichever one changed, and other property names fall
            // through the switch.
            switch (e.PropertyName)
            {
                case nameof(m_RollSettings.PhysicalRepeatHeight_mm):
                case nameof(m_RollSettings.ImagesPerLane):
                    var req0 = new RepeatChangeRequest()
                    {
                        ImagesPerLane = m_RollSettings.ImagesPerLane,
                        RepeatHeight = m_RollSettings.PhysicalRepeatHeight_mm
                    };

                    Serialize(req0, nameof(RepeatChangeRequest), true);
                    break;
            }
        }

        private void Serialize(object req, string fileName, bool overwrite)
        {
            // With SynchronizeClients off, requests are dropped, not deferred.
            if (m_HotFolderExtensionSettings.SynchronizeClients)
            {
                // Events can arrive on different threads, so the lock stops one request's
                // additions to the queues from interleaving with another's.
                lock (m_Lock)
                {
                    foreach (var l in m_Serializers)
                    {
                        l.Add(req, fileName, overwrite);
                    }
                }
            }
        }
    }
}
