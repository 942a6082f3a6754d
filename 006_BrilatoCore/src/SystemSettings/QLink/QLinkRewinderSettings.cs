/*
 * Settings stored per machine for the QLink rewinder. They hold offsets in millimetres that are
 * converted into camera lines and roll repeats using the hardware, roll and placement settings.
 * Alongside those are window bounds and waste-signal flags. Every public setter raises
 * PropertyChanged only when the value actually changes. Initialize must run first: it resolves the
 * services and settings that the derived offsets and AssignAs dereference. It also wires the
 * roll-ticket source service so that SourceInfos mirrors what the service adds and removes.
 */
namespace Brilato.Core.SystemSettings.QLink
{
    using AuxiliaryFunctions;
    using Brilato.Licensing;
    using JalbeNix.Serialization.Xml;
    using JalbeNix.ServiceRegistry;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using TubeContracts.Configuration;
    using TubeContracts.Infrastructure;
    using TubeContracts.IO;

    /// <summary>
    /// The machine store matches AssignAs, which ignores every other StoreIn value.
    /// </summary>
    [ObsoleteFileName("Core_RewinderConfiguration_RewinderConfiguration.xml")]
    [StoreIn(StoreIn.Machine)]
    public class QLinkRewinderSettings
        : IInitializableSettings,
        IQLinkRewinderSettings,
        IDefectImageViewControllerConfig
    {
        /// <summary>
        /// The event starts with an empty handler, so NotifyPropertyChange can raise it without a
        /// null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = new((a, b) => { });

        /// <summary>
        /// The private setter still takes part in XML serialization through the attribute. After
        /// loading, the list is kept in step with the source service through its events.
        /// </summary>
        [XmlSerializeNonPublic]
        public List<IRollTicketSourceInfo> SourceInfos { get; private set; } = new List<IRollTicketSourceInfo>();

        private long m_CameraToWorkflowWaste;

        private Rect m_ImageViewWindowBounds;

        private IQLinkRollTicketSourceService m_SourceInfoService;

        private ILicenseService m_licService;

        private bool m_stopForNotInspected;

        private long m_SynchronizationOffset;

        private bool m_showWastePosition;

        /// <summary>
        /// Defaults to 0.1; the setter clamps values into the range 0 to 1.
        /// </summary>
        private double m_AdditionalEnqueuingFactor = 0.1;

        private bool m_SteadyWasteSignal;

        private bool m_CreateAutoWasteSignals;

        /// <summary>
        /// Defaults to 90; the setter clamps values into the range 5 to 95.
        /// </summary>
        private int retroSpectRatio = 90;

        private Rect m_WindowBounds;

        private bool m_loadInverted = true;

        private IRollSettings m_RollSettings;

        private IPlacementSettings m_PlacementSettings;

        private HardwareSettings m_HardwareSettings;

        private bool m_HighlightNotLoadedLanes = true;

        private bool m_DisableNotLoadedLanes;

        public QLinkRewinderSettings()
        {
        }

        /// <summary>
        /// One instance is registered under two settings types.
        /// </summary>
        public IEnumerable<SettingsType> Types => new[] { SettingsType.QLinkRewinder, SettingsType.DefectImageViewController };

        /// <summary>
        /// Ceiling rounds a partial line up. For example, an offset of 100 with a resolution of 0.3
        /// gives 333.33, which becomes 334 lines.
        /// </summary>
        public long SynchronizationOffset_lines =>
            (long)Math.Ceiling(m_SynchronizationOffset / m_HardwareSettings.StripeCameraResolutionMM);

        /// <summary>
        /// Unlike the line conversions, this one is not rounded. For example, 450 / 300 gives 1.5
        /// repeats.
        /// </summary>
        public double SynchronizationOffset_repeats =>
            m_SynchronizationOffset / m_RollSettings.PhysicalRepeatHeight_mm;

        /// <summary>
        /// The distance from camera to target minus the distance from camera to defect.
        /// </summary>
        public long WorkflowDefectOffset => m_PlacementSettings.CameraToTarget - m_PlacementSettings.CameraToDefect;

        public long WorkflowDefectOffset_lines =>
            (long)Math.Ceiling(WorkflowDefectOffset / m_HardwareSettings.StripeCameraResolutionMM);

        public long WorkflowToWasteOffset_lines =>
            (long)Math.Ceiling(m_CameraToWorkflowWaste / m_HardwareSettings.StripeCameraResolutionMM);

        /// <summary>
        /// Ceiling rounds toward positive infinity. So 700 / 300 gives 2.33, which becomes 3, while
        /// a negative offset of −700 gives −2.33, which becomes −2.
        /// </summary>
        public int WorkflowToWasteOffset_Repeats =>
            (int)Math.Ceiling(m_CameraToWorkflowWaste / m_RollSettings.PhysicalRepeatHeight_mm);

        public long WorkflowToWasteOffset
        {
            get => m_CameraToWorkflowWaste;

            set
            {
                if (m_CameraToWorkflowWaste != value)
                {
                    m_CameraToWorkflowWaste = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Only a negative waste offset enables the waste rewinder; zero or a positive value
        /// disables it.
        /// </summary>
        public bool WasteRewinderEnabled => WorkflowToWasteOffset < 0;

        public bool StopForNotInspected
        {
            get => m_stopForNotInspected;

            set
            {
                if (m_stopForNotInspected != value)
                {
                    m_stopForNotInspected = value;
                    NotifyPropertyChange();
                }
            }
        }

        public long SynchronizationOffset
        {
            get => m_SynchronizationOffset;

            set
            {
                if (m_SynchronizationOffset != value)
                {
                    m_SynchronizationOffset = value;
                    NotifyPropertyChange();
                }
            }
        }

        public int RetroSpectRatio
        {
            get => retroSpectRatio;

            set
            {
                // The value is clamped before it is compared. For example, 120 is stored as 95,
                // and the event fires only if 95 differs from the current value.
                value = value.LimitValue(5, 95);

                if (retroSpectRatio != value)
                {
                    retroSpectRatio = value;
                    NotifyPropertyChange();
                }
            }
        }

        public double AdditionalSignalEnqueuingOffset
        {
            get => m_AdditionalEnqueuingFactor;

            set
            {
                value = value.LimitValue(0.0, 1.0);

                if (value != m_AdditionalEnqueuingFactor)
                {
                    m_AdditionalEnqueuingFactor = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool LoadRollInverted
        {
            get => m_loadInverted;

            set
            {
                if (m_loadInverted != value)
                {
                    m_loadInverted = value;
                    NotifyPropertyChange();
                }
            }
        }

        public Rect DefectImageWindowBounds
        {
            get => m_ImageViewWindowBounds;

            set
            {
                if (m_ImageViewWindowBounds != value)
                {
                    m_ImageViewWindowBounds = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ShowWastePosition
        {
            get => m_showWastePosition;

            set
            {
                if (value != m_showWastePosition)
                {
                    m_showWastePosition = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool SteadyWasteSignal
        {
            get => m_SteadyWasteSignal;

            set
            {
                if (m_SteadyWasteSignal != value)
                {
                    m_SteadyWasteSignal = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool CreateAutoWasteSignals
        {
            get => m_CreateAutoWasteSignals;

            set
            {
                if (value != m_CreateAutoWasteSignals)
                {
                    m_CreateAutoWasteSignals = value;
                    NotifyPropertyChange();
                }
            }
        }

        public Rect QLinkRewinderWindowBounds
        {
            get => m_WindowBounds;

            set
            {
                if (value != m_WindowBounds)
                {
                    m_WindowBounds = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool HighlightNotLoadedLanes
        {
            get => m_HighlightNotLoadedLanes;

            set
            {
                if (value != m_HighlightNotLoadedLanes)
                {
                    m_HighlightNotLoadedLanes = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool DisableNotLoadedLanes
        {
            get => m_DisableNotLoadedLanes;

            set
            {
                if (value != m_DisableNotLoadedLanes)
                {
                    m_DisableNotLoadedLanes = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <inheritdoc/>
        public bool Initialized =>
            m_SourceInfoService != null && m_licService != null
                && m_RollSettings != null && m_PlacementSettings != null;

        /// <summary>
        /// Copies each value through the public setters, so clamping and change events apply. It
        /// does nothing for other stores or source types. Source infos are not copied into the list
        /// directly: they go to m_SourceInfoService, which Initialize must already have set, and
        /// reach SourceInfos through the Added handler.
        /// </summary>
        public void AssignAs(object source, StoreIn storeIn)
        {
            if (storeIn == StoreIn.Machine)
            {
                if (source is IQLinkRewinderSettings settings)
                {
                    AdditionalSignalEnqueuingOffset = settings.AdditionalSignalEnqueuingOffset;
                    CreateAutoWasteSignals = settings.CreateAutoWasteSignals;
                    DefectImageWindowBounds = settings.DefectImageWindowBounds;
                    LoadRollInverted = settings.LoadRollInverted;
                    RetroSpectRatio = settings.RetroSpectRatio;
                    ShowWastePosition = settings.ShowWastePosition;
                    StopForNotInspected = settings.StopForNotInspected;
                    SynchronizationOffset = settings.SynchronizationOffset;
                    SteadyWasteSignal = settings.SteadyWasteSignal;
                    WorkflowToWasteOffset = settings.WorkflowToWasteOffset;
                    QLinkRewinderWindowBounds = settings.QLinkRewinderWindowBounds;

                    HighlightNotLoadedLanes = settings.HighlightNotLoadedLanes;
                    DisableNotLoadedLanes = settings.DisableNotLoadedLanes;

                    foreach (var src in settings.SourceInfos)
                    {
                        m_SourceInfoService.Add(src);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only under a QLink rewinder license. It pushes the deserialized SourceInfos into
        /// the service; if the service echoes them back through Added, the UNCPath check there
        /// prevents duplicates.
        /// </summary>
        private void AddToSourceService()
        {
            if (!m_licService.IsQLinkRewinder())
            {
                return;
            }

            foreach (var info in SourceInfos)
            {
                m_SourceInfoService?.Add(info);
            }
        }

        /// <summary>
        /// Called only from Initialize after all services resolve, and the early return there means
        /// the handlers are attached at most once.
        /// </summary>
        private void AttachToServiceEvents()
        {
            m_SourceInfoService.Added += SourceInfoService_Added;
            m_SourceInfoService.Removed += SourceInfoService_Removed;
        }

        /// <summary>
        /// Removal uses the list's equality, unlike Added, which matches entries by UNCPath.
        /// </summary>
        private void SourceInfoService_Removed(IRollTicketSourceInfo info)
        {
            SourceInfos.Remove(info);
        }

        /// <summary>
        /// Deduplicates by UNCPath, so two infos with the same path are stored once.
        /// </summary>
        private void SourceInfoService_Added(IRollTicketSourceInfo info)
        {
            if (!SourceInfos.Any(p => p.UNCPath == info.UNCPath))
            {
                SourceInfos.Add(info);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters pass no argument.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <inheritdoc/>
        public void Initialize()
        {
            // Repeated calls do nothing once everything has resolved.
            if (Initialized)
            {
                return;
            }

            // Each `as` cast yields null on a type mismatch, which leaves Initialized false.
            m_licService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
            m_SourceInfoService = ServiceExtensions.Services[ServiceType.QLinkRollTicketSource] as IQLinkRollTicketSourceService;
            m_RollSettings = ServiceExtensions.Settings[SettingsType.Roll] as IRollSettings;
            m_PlacementSettings = ServiceExtensions.Settings[SettingsType.Placement] as IPlacementSettings;
            m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Hardware] as HardwareSettings;

            // If any dependency is still missing, nothing is wired, and a later call tries the
            // whole resolution again.
            if (Initialized)
            {
                AttachToServiceEvents();
                AddToSourceService();
            }
        }
    }
}
