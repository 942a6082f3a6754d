/*
 * Turns IO-control and placement settings into the output strategies registered on the signal
 * output service, and sets the IO service's bidirectional mode and clear-IO ignore mask.
 * Initialize pulls its dependencies from the service registry and, once the five checked ones are
 * present, subscribes to settings changes and lane updates. Each relevant change reruns
 * ReconfigureOutputs, which unregisters every strategy and registers a fresh set. Initialize has
 * to succeed before any handler or ReconfigureOutputs call, because they dereference the resolved
 * fields.
 */
namespace JalbeNix.Signaling.Settings
{
    using System;
    using JalbeNix.Controller.Contracts;
    using Interface;
    using TubeContracts.Hardware;
    using ServiceRegistry;
    using ServiceRegistry.ServiceContracts;
    using TubeContracts.Configuration;
    using TubeContracts.Infrastructure;
    using Processing;
    using TubeContracts.Enums;
    using TubeContracts.Inspection;
    using System.ComponentModel;

    public class SignalConfigurator : IInitializableService, ISignalConfigurator
    {
        private IIOControlSettings             m_IOControlSettings;
        private IPlacementSettings             m_PlacementSettings;
        private ISignalOutput                  m_SignalOutput;
        private IIOControlService              m_IOControlService;
        private ISnapshotLaneService           m_SnapshotLaneService;
        /// <summary>
        /// Only read for the ten-lane pin table, and not part of the Initialized check.
        /// </summary>
        private IHardwareSettings              m_HardwareSettings;

        /// <summary>
        /// The constructor only registers the instance; all dependency fields stay null until
        /// Initialize resolves them.
        /// </summary>
        public SignalConfigurator()
        {
            ServiceExtensions.Register(this);
        }

        public void Initialize()
        {
            // The early return keeps repeated calls from attaching the event handlers twice.
            if (Initialized) return;

            // Each lookup uses as, so a registration of another type leaves the field null instead
            // of throwing.
            m_IOControlSettings    = ServiceExtensions.Settings[SettingsType.IOControlSettings]     as IIOControlSettings;
            m_SignalOutput         = ServiceExtensions.Services[ServiceType.SignalOutput]           as ISignalOutput;
            m_IOControlService     = ServiceExtensions.Services[ServiceType.IOControlService]       as IIOControlService;
            m_SnapshotLaneService  = ServiceExtensions.Services[ServiceType.SnapshotLaneService]    as ISnapshotLaneService;
            m_HardwareSettings     = ServiceExtensions.Settings[SettingsType.HardwareSettings]      as IHardwareSettings;
            m_PlacementSettings    = ServiceExtensions.Settings[SettingsType.PlacementSettings] as IPlacementSettings;

            // Handlers are attached only when every checked dependency resolved; otherwise a later
            // Initialize call retries all lookups.
            if (Initialized)
            {
                m_IOControlSettings.PropertyChanged += OnIOControlSettingsChanged;
                m_PlacementSettings.PropertyChanged += OnPlacementSettingsChanged;
                m_SnapshotLaneService.LanesUpdated  += SetClearIOMaskTenLanes;
            }
        }

        public bool Initialized
            => m_IOControlSettings    != null &&
               m_SignalOutput         != null &&
               m_IOControlService     != null &&
               m_SnapshotLaneService  != null &&
               m_PlacementSettings != null;

        public ServiceType ServiceType => ServiceType.SignalConfigurator;

        /// <summary>
        /// Placement changes only matter in pharma reverse mode, where the rewinder path chooses
        /// its strategy from CameraToTarget.
        /// </summary>
        private void OnPlacementSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "PharmaForwardReverseRepeats":
                case "CameraToTarget":
                {
                    if (m_IOControlSettings.RewindHandling == RewindHandling.PharmaReverseEnabled)
                    {
                        ReconfigureOutputs();
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Any listed property rebuilds the whole strategy set; changes to other properties are
        /// ignored.
        /// </summary>
        private void OnIOControlSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "AlarmControlEnabled":
                case "DefectControlForCurrentModeEnabled":
                case "DefectControlMethod":
                case nameof(m_IOControlSettings.RewinderControlForCurrentModeEnabled):
                case nameof(m_IOControlSettings.OutputSignalsEnabled):
                case nameof(m_IOControlSettings.EnabledSignals):
                case nameof(m_IOControlSettings.QueueClearedSignal):
                case nameof(m_IOControlSettings.RewindHandling):
                case nameof(m_IOControlSettings.DefectControlToggleCounter):
                case nameof(m_IOControlSettings.SlowDownToggleCounter):
                {
                    ReconfigureOutputs();
                    break;
                }
            }
        }

        public void ReconfigureOutputs()
        {
            // Bidirectional mode is on for PharmaReverseEnabled and ForwardOnlyPlusRewinder, and
            // off for any other rewind handling.
            m_IOControlService.SetBidirectionalMode(m_IOControlSettings.RewindHandling == RewindHandling.PharmaReverseEnabled ||
                                                    m_IOControlSettings.RewindHandling == RewindHandling.ForwardOnlyPlusRewinder);

            // Every pass starts from a mask of UserOutput1Pin; only the lane-based defect branches
            // below replace it.
            m_IOControlService.SetClearIOIgnoreMask(IOPins.UserOutput1Pin);

            // Strategies are cleared before the enabled check, so turning output signals off
            // leaves none registered while mode and mask are still applied.
            m_SignalOutput.UnregisterAllStrategies();

            //Possibly avoid all further output configuration, if signals disabled.
            if (!m_IOControlSettings.OutputSignalsEnabled)
            {
                return;
            }

            // Branch order: pharma reverse with rewinder control wins; pharma reverse otherwise,
            // or forward-only-plus-rewinder with defect control, gets one reverse defect strategy;
            // every other combination falls through to the per-feature registrations below.
            if (m_IOControlSettings.RewindHandling == RewindHandling.PharmaReverseEnabled && m_IOControlSettings.RewinderControlForCurrentModeEnabled)
            {
                ConfigurePharmaRewinderControl();
            }
            else if (m_IOControlSettings.RewindHandling == RewindHandling.PharmaReverseEnabled ||
                     (m_IOControlSettings.RewindHandling == RewindHandling.ForwardOnlyPlusRewinder && m_IOControlSettings.DefectControlForCurrentModeEnabled))
            {
                m_SignalOutput.RegisterStrategy(m_IOControlSettings.EnabledSignals, SignalOutputStrategies.DefectFoundReverse, IOStrategies.DefectPin);
            }
            else
            {
                SignalTypes signalTypes = m_IOControlSettings.EnabledSignals;

                // A positive defect toggle counter replaces the alarm, queue-cleared and defect
                // strategies with one toggling strategy on the defect pin, registered with no
                // signal types.
                if (m_IOControlSettings.DefectControlToggleCounter > 0)
                {
                    m_SignalOutput.RegisterStrategy(SignalTypes.None, SignalOutputStrategies.DefectFoundToggling, IOStrategies.DefectPin);
                }
                else
                {
                    // Alarm uses the defect pin and is registered only when defect control is off
                    // for the current mode.
                    if (m_IOControlSettings.AlarmControlEnabled && !m_IOControlSettings.DefectControlForCurrentModeEnabled)
                    {
                        m_SignalOutput.RegisterStrategy(signalTypes, SignalOutputStrategies.Alarm, IOStrategies.DefectPin);
                    }

                    if (m_IOControlSettings.QueueClearedSignal)
                    {
                        // Queue-cleared is signalled immediately on the slow-down pin, independent
                        // of EnabledSignals.
                        m_SignalOutput.RegisterStrategy(SignalTypes.QueueCleared, SignalOutputStrategies.Immediate, IOStrategies.SlowDownPin);
                    }

                    if (m_IOControlSettings.DefectControlForCurrentModeEnabled)
                    {
                        IOStrategies outputMapping;
                        // Example: TenLanes maps output to the ten-lane strategy and derives the
                        // ignore mask from the ten-lane pin table; Defect and any unlisted value
                        // fall back to the single defect pin and keep the UserOutput1Pin mask.
                        switch (m_IOControlSettings.DefectControlMethod)
                        {
                            case DefectSignalOutputMethod.FourLanes:
                                outputMapping = IOStrategies.FourLanes;
                                m_IOControlService.SetClearIOIgnoreMask(IOPins.None);
                                break;

                            case DefectSignalOutputMethod.SixLanes:
                                outputMapping = IOStrategies.SixLanes;
                                m_IOControlService.SetClearIOIgnoreMask(IOPins.None);
                                break;

                            case DefectSignalOutputMethod.TenLanes:
                                outputMapping = IOStrategies.TenLanes;
                                SetClearIOMaskTenLanes();
                                break;

                            case DefectSignalOutputMethod.Defect:
                            default:
                                outputMapping = IOStrategies.DefectPin;
                                break;
                        }

                        m_SignalOutput.RegisterStrategy(signalTypes,
                                                        SignalOutputStrategies.DefectFound,
                                                        outputMapping);
                    }
                }

                // Slow-down toggling is decided independently of the defect branch above, so both
                // toggle counters can each register a toggling strategy.
                if (m_IOControlSettings.SlowDownToggleCounter > 0)
                {
                    m_SignalOutput.RegisterStrategy(SignalTypes.None, SignalOutputStrategies.DefectFoundToggling, IOStrategies.SlowDownPin);
                }
                else
                {
                    if (m_IOControlSettings.RewinderControlForCurrentModeEnabled)
                    {
                        // The final-stop strategy is linked to the slow-down strategy registered
                        // next; this relies on RegisterStrategy returning a
                        // FinalStopSignalStrategy for FinalStop.
                        var stopStrategy = m_SignalOutput.RegisterStrategy(signalTypes, SignalOutputStrategies.FinalStop, IOStrategies.FinalStopPin) as FinalStopSignalStrategy;
                        var slowStrategy = m_SignalOutput.RegisterStrategy(signalTypes, SignalOutputStrategies.SlowDown, IOStrategies.SlowDownPin);
                        stopStrategy.SlowDownStrategy = slowStrategy;
                    }
                }
            }
        }

        /// <summary>
        /// One strategy covers defect, tube-not-found and wrong-tuber signals with no pin mapping;
        /// a CameraToTarget of 0 or less selects FinalStop, a positive value selects
        /// ActualPathPositionSlowDown.
        /// </summary>
        public void ConfigurePharmaRewinderControl()
        {
            var signalType = SignalTypes.DefectFound | SignalTypes.TubeNotFound | SignalTypes.WrongTuber;

            var outputStrategy = m_PlacementSettings.CameraToTarget <= 0 ? SignalOutputStrategies.FinalStop : SignalOutputStrategies.ActualPathPositionSlowDown;

            m_SignalOutput.RegisterStrategy(signalType, outputStrategy, IOStrategies.None);
        }

        /// <summary>
        /// Also runs on every LanesUpdated event, and does nothing unless TenLanes is the defect
        /// method.
        /// </summary>
        private void SetClearIOMaskTenLanes()
        {
            if (m_IOControlSettings.DefectControlMethod == DefectSignalOutputMethod.TenLanes)
            {
                var ioPins = m_HardwareSettings.TenLaneIOPins;
                // Only pins of existing lanes count: with 6 snapshot lanes and 10 configured pins,
                // indexes 0 to 5 are scanned.
                var count = Math.Min(m_SnapshotLaneService.SnapshotInspectionLanes.Length, ioPins.Length);

                bool reset = false;
                for(int i = 0; i < count; i++)
                {
                    if(ioPins[i] == IOPins.UserOutput1Pin)
                    {
                        reset = true;
                        break;
                    }
                }

                // If any active lane drives UserOutput1Pin, that pin is ignored by clear IO;
                // otherwise nothing is ignored.
                m_IOControlService.SetClearIOIgnoreMask(reset ? IOPins.UserOutput1Pin : IOPins.None);
            }
        }
    }
}
