/*
 * Holds the I/O signal configuration of a controller and works out which output pins lanes may use
 * and which pins special functions keep for themselves. Most setters store a value only when it
 * changes. They then raise PropertyChanged for that value and for any derived property that reads
 * it, and setters that affect pin reservation also call UpdateAvailablePins. Computing pins needs
 * hardware settings, so Initialize must run first; until then AvailableLaneIOPins stays empty, and
 * afterwards a change of relay count triggers a recomputation. Defect and rewinder control each
 * keep one flag for BallWinder and one for other rewind modes, and the CurrentMode properties pick
 * between them by RewindHandling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using AuxiliaryFunctions.Extensions;
using JalbeNix.Controller.Contracts;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.File)]
    [ObsoleteFileName("Core_Placement_IOControlSettings.xml")]
    public class IOControlSettings : IInitializableSettings, IIOControlSettings
    {
        private bool m_outputSignalsEnabled;
        private LaneDefectSize m_inspectionDefectSize = LaneDefectSize.UpTo99P;
        private bool m_distanceMonitoring = true;
        private bool m_barcode = true;
        private bool m_deltaE = true;
        private bool m_numbering = true;
        private bool m_qlinkDefect = true;
        private bool m_qlinkWaste = true;
        private bool m_alarmControlEnabled;
        /// <summary>
        /// Defect and rewinder control come as a BallWinder pair and a pharma pair, and both pairs
        /// are stored. Only the pair that matches RewindHandling is read through the CurrentMode
        /// properties.
        /// </summary>
        private bool m_defectControlEnabled = true;
        private bool m_rewinderControlEnabled;
        private bool m_defectControlPharmaEnabled = true;
        private bool m_rewinderControlPharmaEnabled;
        private DefectSignalOutputMethod m_defectControlMethod;
        private bool m_InspectionActiveIfNotProcessible = true;
        private bool m_InspectionActiveControlEnabled = true;
        private bool m_QueueClearedSignalEnabled;
        private bool m_PharmaMode;
        /// <summary>
        /// Starts as BallWinder, so on a fresh instance the non-pharma defect and rewinder flags
        /// are the ones in effect.
        /// </summary>
        private RewindHandling m_RewindHandling = RewindHandling.BallWinder;
        private bool m_ForceSignalLength;
        /// <summary>
        /// Null until Initialize finds the hardware settings; Initialized and UpdateAvailablePins
        /// both test it.
        /// </summary>
        private IHardwareSettings m_HardwareSettings;
        /// <summary>
        /// Zero means toggling is off; it starts that way because the property is excluded from
        /// XML.
        /// </summary>
        private int m_DefectFoundToggling = 0;

        private int m_SlowDownToggling = 0;
        /// <summary>
        /// Result of UpdateAvailablePins. It starts empty and is never null, because the property
        /// setter replaces null with an empty array.
        /// </summary>
        private IOPins[] m_AvailableLaneIOPins = Array.Empty<IOPins>();

        /// <summary>
        /// Default preference order for lane pins; UpdateAvailablePins keeps only the pins the
        /// hardware actually has, in this order.
        /// </summary>
        private IOPins[] m_TenLanePinOrder = new[]
                                                                                 {
                                                                                     IOPins.Relay6,
                                                                                     IOPins.Relay7,
                                                                                     IOPins.Relay8,
                                                                                     IOPins.Relay9,
                                                                                     IOPins.Relay10,
                                                                                     IOPins.Relay11,
                                                                                     IOPins.Output2,
                                                                                     IOPins.Output3,
                                                                                     IOPins.Output1,
                                                                                     IOPins.Output5
                                                                                 };

        /// <summary>
        /// Undefined means no pin is reserved for this output. Any other pin is removed from the
        /// lane pins by UpdateAvailablePins.
        /// </summary>
        private IOPins m_InspectionReadyOutput = IOPins.Undefined;

        /// <summary>
        /// Names the settings kind this object serves; it yields exactly one value.
        /// </summary>
        public IEnumerable<SettingsType> Types
        {
            get { yield return SettingsType.IOControlSettings; }
        }

        /// <summary>
        /// The empty delegate keeps the event non-null, so NotifyPropertyChange can invoke it
        /// without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// ORs one flag per enabled source; the Defect bit depends on the size not being Undefined,
        /// and the InspectionActiveIfNotProcessible bit is always included. With the defaults every
        /// bit is set; setting Barcode to false drops only the Barcode bit.
        /// </summary>
        public SignalTypes EnabledSignals => (InspectionDefectSize != LaneDefectSize.Undefined ? SignalTypes.Defect : SignalTypes.Undefined) |
                                             (DistanceMonitoring ? SignalTypes.DistanceMonitoring : SignalTypes.Undefined) |
                                             (Barcode ? SignalTypes.Barcode : SignalTypes.Undefined) |
                                             (DeltaE ? SignalTypes.DeltaE : SignalTypes.Undefined) |
                                             (Numbering ? SignalTypes.Numbering : SignalTypes.Undefined) |
                                             (QLinkDefect ? SignalTypes.QLinkDefect : SignalTypes.Undefined) |
                                             (QLinkWaste ? SignalTypes.QLinkWaste : SignalTypes.Undefined) |
                                             SignalTypes.InspectionActiveIfNotProcessible;

        /// <summary>
        /// Reports whether defect signalling uses the inspection-active output; it is false
        /// whenever defect control for the current mode is off.
        /// </summary>
        public bool InspectionActiveOccupied
        {
            get
            {
                if (!DefectControlForCurrentModeEnabled)
                {
                    return false;
                }

                switch (DefectControlMethod)
                {
                    case DefectSignalOutputMethod.OccupyingAllLanes:
                    case DefectSignalOutputMethod.LaneNumberInBinary:
                        return true;
                    case DefectSignalOutputMethod.LaneNumberDecimalEncoded:
                        // Only decimal encoding spreads signals over the per-lane pins, so here
                        // occupancy depends on whether Output5 ended up among them.
                        return InspectionActiveOccupiedBy10Lanes();

                    case DefectSignalOutputMethod.Undefined:
                    default:
                        return false;
                }
            }
        }

        public bool DefectFoundOccupied
        {
            get
            {
                // True when defect control for the current mode is on and either the method is not
                // decimal-encoded (Undefined counts) or Output1 is a lane pin. For example,
                // decimal encoding with alarm control on removes Output1, so the result is false.
                return DefectControlForCurrentModeEnabled && (DefectControlMethod != DefectSignalOutputMethod.LaneNumberDecimalEncoded ||
                                                              (DefectControlMethod == DefectSignalOutputMethod.LaneNumberDecimalEncoded &&
                                                               DefectFoundOccupiedBy10Lanes()));
            }
        }

        #region Method specific Settings properties

        [StoreAsUser]
        public bool InspectionActiveControlEnabled
        {
            get { return m_InspectionActiveControlEnabled; }
            set
            {
                if (value != m_InspectionActiveControlEnabled)
                {
                    m_InspectionActiveControlEnabled = value;
                    // Pins are recomputed before notifying, so handlers of
                    // InspectionActiveOccupied already see the list with or without Output5.
                    UpdateAvailablePins();
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(InspectionActiveOccupied));
                }
            }
        }

        [StoreAsUser]
        public bool AlarmControlEnabled
        {
            get { return m_alarmControlEnabled; }
            set
            {
                if (value != m_alarmControlEnabled)
                {
                    m_alarmControlEnabled = value;
                    // Alarm control reserves Output1, so toggling it changes the lane pin list.
                    UpdateAvailablePins();
                    NotifyPropertyChange();
                }
            }
        }

        [StoreAsUser]
        public bool OutputSignalsEnabled
        {
            get { return m_outputSignalsEnabled; }
            set
            {
                if (value != m_outputSignalsEnabled)
                {
                    m_outputSignalsEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("If false InspectionActive is disabled for not processible repeats")]
        [StoreAsUser]
        public bool InspectionActiveIfNotProcessible
        {
            get { return m_InspectionActiveIfNotProcessible; }
            set
            {
                if (value != m_InspectionActiveIfNotProcessible)
                {
                    m_InspectionActiveIfNotProcessible = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps this value out of the stored XML, so it returns to zero on each load.
        /// </summary>
        [XmlIgnore]
        [Description("if set to value > 0, it will toggle defect found every value stripe. Setting disables other defect signals. It is not be saved.")]
        public int DefectControlToggleCounter
        {
            get => m_DefectFoundToggling;
            set
            {
                if (value != m_DefectFoundToggling)
                {
                    m_DefectFoundToggling = value;
                    NotifyPropertyChange();
                }
            }
        }

        [XmlIgnore]
        [Description("if set to value > 0, it will toggle SlowDown every value stripe. Setting disables other defect signals. It is not be saved.")]
        public int SlowDownToggleCounter
        {
            get => m_SlowDownToggling;
            set
            {
                if (value != m_SlowDownToggling)
                {
                    m_SlowDownToggling = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("Set SlowDown pin to high for the duration of signal duration. Only possible,if RewinderControl is NOT activated and DefectControl not set to multiple lane output.")]
        [StoreAsUser]
        public bool QueueClearedSignalEnabled
        {
            get { return m_QueueClearedSignalEnabled; }
            set
            {
                if (value != m_QueueClearedSignalEnabled)
                {
                    m_QueueClearedSignalEnabled = value;
                    NotifyPropertyChange();
                    // The derived QueueClearedSignal reads this flag, so its listeners are told as
                    // well.
                    NotifyPropertyChange(nameof(QueueClearedSignal));
                }
            }
        }

        /// <summary>
        /// True only when the flag is set, rewinder control for the current mode is off and the
        /// defect method is Undefined.
        /// </summary>
        public bool QueueClearedSignal => QueueClearedSignalEnabled && !RewinderControlForCurrentModeEnabled && DefectControlMethod == DefectSignalOutputMethod.Undefined;

        [Description("Force signal length (currently only for DefectControl)")]
        public bool ForceSignalLength
        {
            get { return m_ForceSignalLength; }
            set
            {
                if (value != m_ForceSignalLength)
                {
                    m_ForceSignalLength = value;
                    NotifyPropertyChange();
                }
            }
        }

        #endregion

        [XmlIgnore]
        public bool DefectControlForCurrentModeEnabled
        {
            // Every rewind mode other than BallWinder, Angle60 included, reads the pharma flag.
            get => RewindHandling == RewindHandling.BallWinder ? DefectControlEnabled : DefectControlPharmaEnabled;
            set
            {
                if (value != DefectControlForCurrentModeEnabled)
                {
                    if (RewindHandling == RewindHandling.BallWinder)
                    {
                        // The underlying setter already raises its own name and
                        // DefectFoundOccupied; this setter then also raises the composite name.
                        DefectControlEnabled = value;
                    }
                    else
                    {
                        DefectControlPharmaEnabled = value;
                    }

                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(DefectFoundOccupied));
                }
            }
        }

        [XmlIgnore]
        public bool RewinderControlForCurrentModeEnabled
        {
            // Same selection as for defect control. The selected flag decides whether Output2 and
            // Output3 are reserved.
            get => RewindHandling == RewindHandling.BallWinder ? RewinderControlEnabled : RewinderControlPharmaEnabled;
            set
            {
                if (value != RewinderControlForCurrentModeEnabled)
                {
                    if (RewindHandling == RewindHandling.BallWinder)
                    {
                        // The underlying setter recomputes pins, so the reservation of Output2 and
                        // Output3 follows at once.
                        RewinderControlEnabled = value;
                    }
                    else
                    {
                        RewinderControlPharmaEnabled = value;
                    }

                    NotifyPropertyChange();
                }
            }
        }

        [StoreAsUser]
        public bool DefectControlEnabled
        {
            get { return m_defectControlEnabled; }
            set
            {
                if (value != m_defectControlEnabled)
                {
                    m_defectControlEnabled = value;
                    UpdateAvailablePins();
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(DefectFoundOccupied));
                }
            }
        }

        [StoreAsUser]
        public bool RewinderControlEnabled
        {
            get { return m_rewinderControlEnabled; }
            set
            {
                if (value != m_rewinderControlEnabled)
                {
                    m_rewinderControlEnabled = value;
                    // In BallWinder mode, turning this on removes Output2 and Output3 from the
                    // lane pins.
                    UpdateAvailablePins();
                    NotifyPropertyChange();
                }
            }
        }

        [StoreAsUser]
        public bool DefectControlPharmaEnabled
        {
            get { return m_defectControlPharmaEnabled; }
            set
            {
                if (value != m_defectControlPharmaEnabled)
                {
                    m_defectControlPharmaEnabled = value;
                    UpdateAvailablePins();
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(DefectFoundOccupied));
                }
            }
        }

        [StoreAsUser]
        public bool RewinderControlPharmaEnabled
        {
            get { return m_rewinderControlPharmaEnabled; }
            set
            {
                if (value != m_rewinderControlPharmaEnabled)
                {
                    m_rewinderControlPharmaEnabled = value;
                    // Recomputes pins even outside the mode that reads it; the result only changes
                    // when this flag is the active one.
                    UpdateAvailablePins();
                    NotifyPropertyChange();
                }
            }
        }

        [StoreAsUser]
        public DefectSignalOutputMethod DefectControlMethod
        {
            get { return m_defectControlMethod; }
            set
            {
                if (value != m_defectControlMethod)
                {
                    // Both occupancy properties branch on the method, so both are raised together
                    // with the method itself.
                    m_defectControlMethod = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(InspectionActiveOccupied));
                    NotifyPropertyChange(nameof(DefectFoundOccupied));
                }
            }
        }

        [StoreAsUser]
        public LaneDefectSize InspectionDefectSize
        {
            get { return m_inspectionDefectSize; }
            set
            {
                if (value != m_inspectionDefectSize)
                {
                    // Setting Undefined clears the Defect bit in EnabledSignals.
                    m_inspectionDefectSize = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(EnabledSignals));
                }
            }
        }

        [StoreAsUser]
        public bool DistanceMonitoring
        {
            get { return m_distanceMonitoring; }
            set
            {
                if (value != m_distanceMonitoring)
                {
                    m_distanceMonitoring = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(EnabledSignals));
                }
            }
        }

        [StoreAsUser]
        public bool Barcode
        {
            get { return m_barcode; }
            set
            {
                if (value != m_barcode)
                {
                    m_barcode = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(EnabledSignals));
                }
            }
        }

        [StoreAsUser]
        public bool DeltaE
        {
            get { return m_deltaE; }
            set
            {
                if (value != m_deltaE)
                {
                    m_deltaE = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(EnabledSignals));
                }
            }
        }

        [StoreAsUser]
        public bool Numbering
        {
            get { return m_numbering; }
            set
            {
                if (value != m_numbering)
                {
                    m_numbering = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange((nameof(EnabledSignals)));
                }
            }
        }

        [StoreAsUser]
        public bool QLinkDefect
        {
            get { return m_qlinkDefect; }
            set
            {
                if (value != m_qlinkDefect)
                {
                    m_qlinkDefect = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(EnabledSignals));
                }
            }
        }

        [StoreAsUser]
        public bool QLinkWaste
        {
            get { return m_qlinkWaste; }
            set
            {
                if (value != m_qlinkWaste)
                {
                    m_qlinkWaste = value;
                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(EnabledSignals));
                }
            }
        }

        [StoreAsUser]
        public RewindHandling RewindHandling
        {
            get { return m_RewindHandling; }
            set
            {
                // Once the mode is Angle60DoubleWinder, every later assignment is ignored,
                // including a switch back to BallWinder.
                if (m_RewindHandling == RewindHandling.Angle60DoubleWinder)
                {
                    return;
                }

                if (value != m_RewindHandling)
                {
                    m_RewindHandling = value;

                    // Keeps the legacy flag behind PharmaMode in step with the mode. Enum values
                    // not listed leave it unchanged.
                    switch (value)
                    {
                        case RewindHandling.BallWinder:
                            PharmaMode = false;
                            break;
                        case RewindHandling.Angle60:
                            PharmaMode = false;
                            break;

                        case RewindHandling.Angle60DoubleWinder:
                            PharmaMode = true;
                            break;
                    }

                    // Changing the mode changes the per-mode values only when the two stored flags
                    // differ, so the rewinder pins are recomputed and listeners notified only then.
                    if (RewinderControlEnabled != RewinderControlPharmaEnabled)
                    {
                        UpdateAvailablePins();
                        NotifyPropertyChange(nameof(RewinderControlForCurrentModeEnabled));
                    }

                    if (DefectControlEnabled != DefectControlPharmaEnabled)
                    {
                        NotifyPropertyChange(nameof(DefectControlForCurrentModeEnabled));
                    }

                    NotifyPropertyChange();
                    NotifyPropertyChange(nameof(PharmaMode));
                }
            }
        }

        /// <summary>
        /// Plain value with no change notification, and not written to XML.
        /// </summary>
        [XmlIgnore]
        public bool IOManuallyActivated { get; set; }

        [DefaultValue(false)]
        [Obsolete("Only used for deserialization. Use IOControlSettings.RewindHandling instead.")]
        [XmlSerializeNonPublic]
        [StoreAsUser]
        public bool PharmaMode
        {
            // The getter reports only the mode. The private setter writes just the backing flag,
            // which Assign reads from its source and which never changes RewindHandling by itself.
            get => m_RewindHandling == RewindHandling.Angle60DoubleWinder;
            private set => m_PharmaMode = value;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Assign(object src)
        {
            // A source of any other type is ignored and nothing is copied.
            if (src is IOControlSettings settings)
            {
                // PharmaMode is skipped during the copy and its stored flag applied afterwards,
                // because its getter only reflects RewindHandling. Setting RewindHandling last also
                // keeps the double winder from blocking the other copied values.
                Reflection.AssignFromOther(settings, this, nameof(PharmaMode));

                // The source's backing flag holds the value last written through PharmaMode's
                // private setter or by the RewindHandling switch; when it is set, the double
                // winder mode is applied, which locks RewindHandling afterwards.
                if (settings.m_PharmaMode && RewindHandling != RewindHandling.Angle60DoubleWinder)
                {
                    RewindHandling = RewindHandling.Angle60DoubleWinder;
                }
            }
        }

        /// <summary>
        /// Initialization counts as done once the hardware settings reference is held.
        /// </summary>
        public bool Initialized => m_HardwareSettings != null;

        public void Initialize()
        {
            // Repeated calls return early, so the hardware subscription below is added only once.
            if (Initialized)
            {
                return;
            }

            // The as cast yields null for any other type; the instance then stays uninitialized,
            // and a later call tries again.
            m_HardwareSettings = ServiceExtensions.Settings[SettingsType.HardwareSettings] as IHardwareSettings;

            if (Initialized)
            {
                ((INotifyPropertyChanged)m_HardwareSettings).PropertyChanged += OnHardwareSettingsChanged;

                // Only executed first time to migrate from previous versions. TenLanePinOrder will override the previous. This has to be done here to get the order AND count from Hardware Settings.
                if (m_HardwareSettings is HardwareSettings hardwareSettings && hardwareSettings.TenLaneIOPins != null)
                {
                    TenLanePinOrder = hardwareSettings.TenLaneIOPins;
                    hardwareSettings.TenLaneIOPins = null;
                }

                // Runs after the migration, so the first pin list already uses the migrated order.
                UpdateAvailablePins();
            }
        }

        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // By convention a null or empty name means all properties changed, which may
                // include the relay count.
                case null:
                case "":
                case nameof(IHardwareSettings.RelaysCount):
                    UpdateAvailablePins();
                    break;
            }
        }

        [Description("Available IOPins on controller in Order according to TenLaneIOPins")]
        [XmlIgnore]
        public IOPins[] AvailableLaneIOPins
        {
            get => m_AvailableLaneIOPins;
            private set
            {
                // Compares element by element against the stored array, so an equal list gives no
                // notification.
                bool ArraysDifferent()
                {
                    if (value.Length != m_AvailableLaneIOPins.Length)
                    {
                        return true;
                    }

                    for (var i = 0; i < value.Length; i++)
                    {
                        if (value[i] != m_AvailableLaneIOPins[i])
                        {
                            return true;
                        }
                    }

                    return false;
                }

                // Null is turned into an empty array before comparing, so the stored array is
                // never null.
                if (value == null)
                {
                    value = Array.Empty<IOPins>();
                }

                if (ArraysDifferent())
                {
                    // Stores a copy, so later changes to the caller's array do not alter the
                    // stored pins.
                    m_AvailableLaneIOPins = (IOPins[])value.Clone();
                    NotifyPropertyChange();
                }
            }
        }

        [Description("Order of Pins for 10 Lane DefectFoundStrategy, only the equipped ones are taken from this order. See RelaysCount")]
        public IOPins[] TenLanePinOrder
        {
            get => m_TenLanePinOrder;
            set
            {
                // Null is ignored, and a copy is stored only when the contents differ as judged by
                // IsEqual.
                if (value != null && !value.IsEqual(m_TenLanePinOrder))
                {
                    m_TenLanePinOrder = (IOPins[])value.Clone();
                    NotifyPropertyChange();
                }
            }
        }

        public IOPins InspectionReadyOutput
        {
            get => m_InspectionReadyOutput;
            set
            {
                // Only stores and notifies the new pin. The lane pins drop it the next time
                // UpdateAvailablePins runs.
                if (value != m_InspectionReadyOutput)
                {
                    m_InspectionReadyOutput = value;
                    NotifyPropertyChange();
                }
            }
        }

        private void UpdateAvailablePins()
        {
            // Nothing can be computed before Initialize supplies the hardware settings.
            if (m_HardwareSettings == null)
            {
                return;
            }

            // SolderingOrder contains all possible Pins of a controller in the 'correct' order., TenLanePinOrder defines user preference for 10 Lane defect found strategy
            var numberOfPins = Math.Min(HardwareSettings.s_SolderingOrder.Length, m_HardwareSettings.RelaysCount);

            // A relay count of zero or less leaves no lane pins.
            if (numberOfPins <= 0)
            {
                AvailableLaneIOPins = Array.Empty<IOPins>();
                return;
            }

            // The first numberOfPins soldering-order pins form the set of pins the hardware has.
            var hashSet = new HashSet<IOPins>();

            for (var i = 0; i < numberOfPins; i++)
            {
                hashSet.Add(HardwareSettings.s_SolderingOrder[i]);
            }

            var pinList = new List<IOPins>(numberOfPins);

            // Select available IOPins in the order defined by TenLaneIOPins
            foreach (var pin in TenLanePinOrder)
            {
                if (hashSet.Contains(pin))
                {
                    pinList.Add(pin);
                    if (pinList.Count == numberOfPins)
                    {
                        break;
                    }
                }
            }

            // Reserved for special functions, do not send out defect signal
            if (AlarmControlEnabled)
            {
                // In the example above, alarm control leaves Relay6 and Output5.
                pinList.Remove(IOPins.Output1);
            }

            // Reserved for special functions, only signal on defect not independent
            if (InspectionActiveControlEnabled)
            {
                pinList.Remove(IOPins.Output5);
            }

            // Reserved for special functions, only signal on defect not independent
            if (RewinderControlForCurrentModeEnabled)
            {
                pinList.Remove(IOPins.Output2);
                pinList.Remove(IOPins.Output3);
            }

            if (InspectionReadyOutput != IOPins.Undefined)
            {
                // Removes the pin chosen for InspectionReadyOutput so it never carries a lane
                // signal.
                pinList.Remove(InspectionReadyOutput);
            }

            AvailableLaneIOPins = pinList.ToArray();
        }

        /// <summary>
        /// If Output5 is a lane pin, the output counts as occupied only while inspection-active
        /// control is off; if it is absent, it is not occupied.
        /// </summary>
        private bool InspectionActiveOccupiedBy10Lanes()
        {
            foreach (var pin in AvailableLaneIOPins)
            {
                if (pin == IOPins.Output5)
                {
                    return !InspectionActiveControlEnabled;
                }
            }

            return false;
        }

        /// <summary>
        /// Output1 being a lane pin means decimal-encoded defect signals use it.
        /// </summary>
        private bool DefectFoundOccupiedBy10Lanes()
        {
            foreach (var pin in AvailableLaneIOPins)
            {
                if (pin == IOPins.Output1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a detached snapshot rather than another live settings object.
        /// </summary>
        public object Clone()
        {
            return new IOControlSettingsClone(this);
        }

        /// <summary>
        /// Holds plain auto-properties, so its values neither recompute from each other nor raise
        /// notifications.
        /// </summary>
        private class IOControlSettingsClone : BaseSettingsClone, IIOControlSettings
        {
            private IOPins[] m_availPins = Array.Empty<IOPins>();

            public IOControlSettingsClone(IOControlSettings settings)
            {
                Reflection.AssignFromOther(settings, this);
            }

            public bool OutputSignalsEnabled { get; set; }

            public bool DefectControlEnabled { get; set; }

            public bool RewinderControlEnabled { get; set; }

            public bool DefectControlForCurrentModeEnabled { get; set; }

            public bool RewinderControlForCurrentModeEnabled { get; set; }

            public LaneDefectSize InspectionDefectSize { get; set; }

            public bool DistanceMonitoring { get; set; }

            public bool Barcode { get; set; }

            public bool DeltaE { get; set; }

            public bool Numbering { get; set; }

            public bool QLinkDefect { get; set; }

            public bool QLinkWaste { get; set; }

            public bool AlarmControlEnabled { get; set; }

            public DefectSignalOutputMethod DefectControlMethod { get; set; }

            public bool InspectionActiveControlEnabled { get; set; }

            public bool InspectionActiveOccupied { get; set; }

            public bool DefectFoundOccupied { get; set; }

            public SignalTypes EnabledSignals { get; set; }

            public bool PharmaMode { get; set; }

            public bool QueueClearedSignal { get; set; }

            public bool ForceSignalLength { get; set; }

            public int DefectControlToggleCounter { get; set; }

            public bool InspectionActiveIfNotProcessible { get; set; }

            public RewindHandling RewindHandling { get; set; }

            public bool IOManuallyActivated { get; set; }

            public bool QueueClearedSignalEnabled { get; set; }

            public int SlowDownToggleCounter { get; set; }

            public IOPins[] AvailableLaneIOPins
            {
                get => m_availPins;
                // Copies the assigned array so the snapshot does not share it with its source.
                set => m_availPins = (IOPins[])value.Clone();
            }

            public IOPins InspectionReadyOutput { get; set; }
        }
    }
}
