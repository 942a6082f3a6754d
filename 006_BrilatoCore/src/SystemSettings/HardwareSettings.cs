/*
 * Holds the installation's hardware configuration (controller firmware, cameras, encoder, lights,
 * relays, rewinder) as a settings object that raises PropertyChanged whenever a setter actually
 * changes a value. Most setters compare the value with the backing field and only then assign and
 * notify; RelaysCount, SoftwareTriggerSpeed and StripeCameraResolutionMM adjust the incoming value
 * first. Read-only values are computed on every read: FirmwareRevision and MaxEncoderPulses from
 * ControllerVersion, the camera counts and traversing serial from ExpectedCameraCount,
 * TraversingCameraExpected and the TcGuiSimulation command-line flag, and ControllerMultiplier
 * from the encoder multiplier. Several setters also notify the derived names, and Clone copies the
 * state into a CloneableHardwareSettings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using NLog;
using JalbeNix.Controller.Contracts;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.IO;


namespace Brilato.Core.SystemSettings
{
    [ObsoleteFileName("Core_HardwareSettings.xml")]
    [StoreIn(StoreIn.Configs)]
    public class HardwareSettings : ISettings, INotifyPropertyChanged, IHardwareSettings, ICloneable
    {
        /// <summary>
        /// as defined in static_list_of_camera_serial_numbers
        /// </summary>
        public const string EmptySerial = "0000000000";

        #region ISettings
        /// <summary>
        /// Gets the types of system tubes this settings pertain to. HardwareSettings has to be Installed
        /// </summary>
        public System.Collections.Generic.IEnumerable<SettingsType> Types => new[] { SettingsType.Installed };

        #endregion ISettings

        /// <summary>
        /// Read directly by the traversing-serial and camera-count getters rather than through the
        /// property, so those getters see the field even while it is being changed.
        /// </summary>
        private bool               m_TraversingCameraExpected                = false;

        private int                m_I2CFrequencyKHz                         = 400;
        
        [Description("The serial number of the traversing camera.")]
        public string CameraSerialNumberOfTraversingCamera
        {
            get
            {
                // The TcGuiSimulation flag switches between the configured serial array and a
                // generated serial. Because there is no setter, XmlSerializer does not write this
                // property.
                if (!AuxiliaryFunctions.CommandLineParser.Arguments.Instance["TcGuiSimulation"].IsSet)
                {
                    // The traversing camera is taken as the last expected camera. With
                    // ExpectedCameraCount 3 this returns m_cameraSerialNumbers[2]. A count of 0,
                    // or a count larger than the array (16 slots by default), throws
                    // IndexOutOfRangeException.
                    return m_TraversingCameraExpected ? m_cameraSerialNumbers[m_ExpectedCameraCount - 1] : EmptySerial;
                }
                else
                {
                    // The generated serial is the prefix followed by the count, e.g. count 3 gives
                    // "TC00000003".
                    return $"TC0000000{m_ExpectedCameraCount}";
                }
            }
        }

        private string             m_TableRewinderToolPath                   = string.Empty;

        private string              m_ControllerVersion                      = string.Empty;

        private bool                m_UseDefaultScreenPixelDensity = false;

        [Description("The controller firmware version.")]
        public string ControllerVersion
        {
            get { return m_ControllerVersion; }
            set
            {
                // Null is ignored, so the field keeps a string, starting from string.Empty.
                // FirmwareRevision relies on this when it calls Trim on the value.
                if (value != null && value != m_ControllerVersion)
                {
                    // The revision is read before the assignment so that a change that crosses
                    // revisions, e.g. from a "DS-VX2-" to a "DS-VX3-" version, also notifies
                    // FirmwareRevision. A change within the same revision notifies only
                    // ControllerVersion.
                    int lastFirmwareRevision = FirmwareRevision;

                    m_ControllerVersion = value;
                    NotifyPropertyChange();

                    if (lastFirmwareRevision != FirmwareRevision)
                    {
                        NotifyPropertyChange(nameof(FirmwareRevision));
                    }
                }
            }
        }

        private bool m_HasMirror;
        [Description("True if system is equipped with a mirror. (Old systems have before 04/2022 always might be configured wrong)")]
        public bool HasMirror
        {
            get => m_HasMirror;
            set
            {
                if (value != m_HasMirror)
                {
                    m_HasMirror = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("Number of equipped relays on the controller board")]
        public int RelaysCount
        {
            get => m_RelaysCount;
            set
            {
                // The count is passed through LimitValue with the bounds 4 and
                // s_SolderingOrder.Length (10), tying the relay count to the pins listed in that
                // table. The comparison below then runs against the adjusted value.
                value = AuxMath.LimitValue(value, 4, s_SolderingOrder.Length);
                if (value != m_RelaysCount)
                {
                    m_RelaysCount = value;
                    NotifyPropertyChange();
                }
            }
        }

        private int m_ProcessingLinesPerRepeat;

        /// <summary>
        /// The camera lines processed per repeat; a change alters the repeat geometry (the repeat
        /// inspection restarts its defect accumulation on it). Nothing else in the code sets or
        /// reads it.
        /// </summary>
        public int ProcessingLinesPerRepeat
        {
            get => m_ProcessingLinesPerRepeat;
            set
            {
                if (value != m_ProcessingLinesPerRepeat)
                {
                    m_ProcessingLinesPerRepeat = value;
                    NotifyPropertyChange();
                }
            }
        }


        [Description("The I2C frequency sent to the camera during initialisation. Please enter 100 (standard mode) or 400 (fast mode). Default value: 400")]
        public int I2CFrequencyKHz
        {
            get
            {
                return m_I2CFrequencyKHz;
            }
            set
            {
                // The value is stored as given; no range check is applied here.
                if (value != m_I2CFrequencyKHz)
                {
                    m_I2CFrequencyKHz = value;
                    NotifyPropertyChange();
                }
            }
        }
 
        /// <summary>
        /// Sixteen slots start as EmptySerial. The CameraSerialNumbers setter replaces the whole
        /// array, so its length can change after construction.
        /// </summary>
        private string[] m_cameraSerialNumbers = Enumerable.Repeat(EmptySerial, 16).ToArray();

        private int m_ExpectedCameraCount = 1;

        private int m_TraversingCameraWaitForNextImageTimeout_ms = 5000;

        private bool m_IsCPCamera = false;


        [Description("Controller Firmware Revision. Currently supported 2 and 3")]
        public int FirmwareRevision
        {
            get
            {
                // The version is trimmed and upper-cased before matching, so "ds-vx3-1.0" becomes
                // "DS-VX3-1.0" and group 1 captures "3". A new Regex is built on every read.
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^DS-VX(\d+)-");

                var match = regex.Match(this.ControllerVersion.Trim().ToUpper());
                if (match.Success)
                {
                    // Any parsed number of 3 or more maps to 3; for example, "DS-VX10-" also
                    // yields 3. A match below 3, such as "DS-VX2-", falls through to 2 without a
                    // warning.
                    if (int.TryParse(match.Groups[1].Value, out int result) && result >= 3)
                    {
                        return 3;
                    }
                }
                else
                {
                    // A non-matching version, including the empty default, logs this warning on
                    // every read and then yields 2. MaxEncoderPulses reads FirmwareRevision too,
                    // so reading it can also log.
                    log.Warn("Invalid HardwareSettings.ControllerVersion={0}, assuming FirmwareRevision=2", ControllerVersion?.Trim());
                }
                return 2;
            }
        }

        public int MaxEncoderPulses
        {
            // The limit follows the firmware revision: 255 for revision 2 and 1023 for revision 3.
            // There is no setter, so it cannot be stored independently.
            get { return FirmwareRevision < 3 ? 255 : 1023; }
        }

        private double m_SoftwareTriggerSpeed = 10;
        [Description("Software trigger speed in m/min")]
        public double SoftwareTriggerSpeed
        {
            get => m_SoftwareTriggerSpeed;
            set
            {
                // Speeds below 1 m/min are raised to 1, e.g. 0.2 is stored as 1. There is no upper
                // bound.
                if (value < 1) value = 1;
                if (value != m_SoftwareTriggerSpeed)
                {
                    m_SoftwareTriggerSpeed = value;
                    NotifyPropertyChange();
                }
            }
        }

        private bool m_SoftwareTrigger;

        /// <summary>
        /// XmlIgnore keeps this flag out of the stored file, so it lasts only for the running
        /// session. Browsable(false) hides it from property grids.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public bool SoftwareTrigger
        {
            get => m_SoftwareTrigger;
            set
            {
                if (value != m_SoftwareTrigger)
                {
                    m_SoftwareTrigger = value;
                    NotifyPropertyChange();
                }
            }
        }



        public int FullNumberOfCamerasExpected
        {
            // The result equals ExpectedCameraCount unless simulation is on and no traversing
            // camera is expected; in that case one is added. Without simulation, count 3 gives 3.
            get { return m_TraversingCameraExpected || !AuxiliaryFunctions.CommandLineParser.Arguments.Instance["TcGuiSimulation"].IsSet ? m_ExpectedCameraCount : m_ExpectedCameraCount + 1; }
        }
        public int NumberOfStripeCamerasExpected
        {
            // The traversing camera is subtracted when expected. Without simulation, count 3 with
            // a traversing camera gives 2 stripe cameras, and without one gives 3. Under
            // simulation the result is always count minus 1.
            get { return !m_TraversingCameraExpected && !AuxiliaryFunctions.CommandLineParser.Arguments.Instance["TcGuiSimulation"].IsSet ? m_ExpectedCameraCount : m_ExpectedCameraCount - 1; }
        }


        [Description("The total number of expected cameras.")]
        public int ExpectedCameraCount
        {
            get { return m_ExpectedCameraCount; }
            set
            {
                if (value != m_ExpectedCameraCount)
                {
                    m_ExpectedCameraCount = value;
                    NotifyPropertyChange();
                    // Both camera counts derive from this field, so bindings on them are refreshed
                    // too.
                    NotifyPropertyChange(nameof(NumberOfStripeCamerasExpected));
                    NotifyPropertyChange(nameof(FullNumberOfCamerasExpected));
                }
            }
        }

        [Description("If enabled, an EagleView camera is expected attached to the PC.")]
        public bool TraversingCameraExpected
        {
            get { return m_TraversingCameraExpected; }
            set
            {
                if (value != m_TraversingCameraExpected)
                {
                    m_TraversingCameraExpected = value;
                    NotifyPropertyChange();
                    // The same derived counts depend on this flag, so they are notified alongside
                    // it.
                    NotifyPropertyChange(nameof(NumberOfStripeCamerasExpected));
                    NotifyPropertyChange(nameof(FullNumberOfCamerasExpected));
                }
            }
        }

        [Description("If no trigger signal was issued to the EV camera in given time span, the driver will return a timeout error.")]
        public int TraversingCameraWaitForNextImageTimeout_ms
        {
            get { return m_TraversingCameraWaitForNextImageTimeout_ms; }
            set
            {
                if (value != m_TraversingCameraWaitForNextImageTimeout_ms)
                {
                    m_TraversingCameraWaitForNextImageTimeout_ms = value;
                    NotifyPropertyChange();
                }
            }
        }

        private int m_MasterIndex = 0;

        [Description("Zero based index of master camera (connected to I2C of controller)")]
        public int MasterIndex
        {
            get { return m_MasterIndex; }
            set 
            { 
                if (value != m_MasterIndex)
                {
                    m_MasterIndex = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("The serial numbers of all used cameras.")]
        public string[] CameraSerialNumbers
        {
            get { return m_cameraSerialNumbers; }
            set
            {
                // Compares element by element and is only reached when the lengths match, because
                // the || below short-circuits. This keeps the index into m_cameraSerialNumbers in
                // range.
                bool ArraysDifferent()
                {
                    for(int i = 0; i < value.Length; i++)
                    {
                        if(value[i] != m_cameraSerialNumbers[i])
                        { return true; }
                    }
                    return false;
                }
                // Null is ignored, so the array never becomes null through this setter.
                if (value != null)
                {
                    if (value.Length != m_cameraSerialNumbers.Length || ArraysDifferent())
                    {
                        // Stores the caller's array itself, not a copy, so the caller and this
                        // object share the same array.
                        m_cameraSerialNumbers = value;
                        NotifyPropertyChange();
                    }
                }
            }
        }

        [Description("If set to true, TubeScan assumes a  monitor resolution of 96 dpi.")]
        public bool UseDefaultScreenPixelDensity
        {
            get { return m_UseDefaultScreenPixelDensity; }
            set
            {
                if (value != m_UseDefaultScreenPixelDensity)
                {
                    m_UseDefaultScreenPixelDensity = value;
                    NotifyPropertyChange();
                }
            }
        }

        private double m_StripeCameraResolutionMM = 0.3125;

        [Description("Gets the stripe camera resolution in mm or sets the camera resolution in mm and automagically CameraStripeHeight. Also resets queues.")]
        public double StripeCameraResolutionMM
        {
            get { return m_StripeCameraResolutionMM; }
            set 
            { 
                // The resolution is passed through LimitValue with the bounds 0.05 and 10 mm
                // before the comparison.
                value = AuxMath.LimitValue(value, 0.05, 10);
                if (value != m_StripeCameraResolutionMM)
                {
                    m_StripeCameraResolutionMM = value;
                    NotifyPropertyChange();
                }
            }
        }

        private double m_EncoderResolution_mm = 0.1111;


        /// <summary>
        /// Default of 4 matches the lower bound applied in the RelaysCount setter.
        /// </summary>
        private int m_RelaysCount = 4;


        [Description("Gets or sets the base low resolution of the shaft encoder in mm.")]
        public double EncoderResolution_mm
        {
            get { return m_EncoderResolution_mm; }
            set 
            {
                if (value != m_EncoderResolution_mm)
                {
                    m_EncoderResolution_mm = value;
                    NotifyPropertyChange();
                }
            }
        }

        private double m_StripeCamera_EncoderResolution_multiplier = 1;

        [Description("Gets or sets the multiplier on low resolution of the shaft encoder in mm to use with stripe camera.")]
        public double StripeCamera_EncoderResolution_multiplier
        {
            get { return m_StripeCamera_EncoderResolution_multiplier; }
            set 
            {
                if (value != m_StripeCamera_EncoderResolution_multiplier)
                {
                    m_StripeCamera_EncoderResolution_multiplier = value;
                    NotifyPropertyChange();
                    // ControllerMultiplier is computed from this value, so its listeners are told
                    // as well.
                    NotifyPropertyChange(nameof(ControllerMultiplier));
                }
            }
        }

        [Description("For FirmwareRevision 3 the ControllerMultiplier is programmable and derived from StripeCamera_EncoderResolution_multiplier")]
        public int ControllerMultiplier
        {
            get
            {
                double myValue = this.StripeCamera_EncoderResolution_multiplier;
                // Maps the multiplier to the number of halvings: 1 gives 0, 0.5 gives 1, 0.25
                // gives 2 and 0.125 gives 3. Exact double comparison works because these are exact
                // binary fractions.
                if (myValue == 1.0) return 0;
                if (myValue == 0.5) return 1;
                if (myValue == 0.25) return 2;
                if (myValue == 0.125) return 3;
                // The multiplier setter accepts any value, so a value such as 0.75 is stored but
                // throws here when ControllerMultiplier is read.
                throw new InvalidOperationException($"Unknown Encoder Resolution {myValue}");
            }
        }

        [Description("For CPCamera the trigger is inverted and the controller communicatino some restrictions")]
        public bool IsCPCamera
        {
            get { return m_IsCPCamera; }
            set
            {
                if (value != m_IsCPCamera)
                {
                    m_IsCPCamera = value;
                    NotifyPropertyChange();
                }
            }
        }


        private int m_I2CRegisterAddress = 0x20000000;

        [Description("The register address of the I2C interface.")]
        public int I2CRegisterAddress
        {
            get { return m_I2CRegisterAddress; }
            set
            {
                if (value != m_I2CRegisterAddress)
                {
                    m_I2CRegisterAddress = value;
                    NotifyPropertyChange();
                }
            }
        }

        [XmlIgnore]
        public double TraversingCamera_EncoderResolution_mm
        {
            // An alias of EncoderResolution_mm; XmlIgnore keeps it from being stored separately.
            get { return EncoderResolution_mm; }
        }

        [XmlIgnore]
        public double TraversingCameraSyncLedsResolution_mm
        {
            // Eight encoder steps per sync-LED step, e.g. the default 0.1111 mm gives 0.8888 mm.
            get { return TraversingCamera_EncoderResolution_mm * 8; }
        }

        private bool m_HasMainFrontLight = true;

        [Description("TubeScan hardware has front light as main (primary) component.")]
        public bool HasMainFrontLight
        {
            get { return m_HasMainFrontLight; }
            set
            {
                if (value != m_HasMainFrontLight)
                {
                    m_HasMainFrontLight = value;
                    NotifyPropertyChange();
                }
            }
        }


        private bool m_HasMainUVLight = false;
        private bool m_HasMainBackLight = false;
        private bool m_HasMainBackLight2 = false;

        [Description("TubeScan hardware has UV light installed.")]
        public bool HasMainUVLight
        {
            get { return m_HasMainUVLight; }
            set
            {
                if (value != m_HasMainUVLight)
                {
                    m_HasMainUVLight = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("TubeScan hardware has back light installed.")]
        public bool HasMainBackLight
        {
            get { return m_HasMainBackLight; }
            set
            {
                if (value != m_HasMainBackLight)
                {
                    m_HasMainBackLight = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("TubeScan hardware has back light 2 installed.")]
        public bool HasMainBackLight2
        {
            get { return m_HasMainBackLight2; }
            set
            {
                if (value != m_HasMainBackLight2)
                {
                    m_HasMainBackLight2 = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Obsolete("moved to IOControlSettings.TenLanePinOrder")]
        [DefaultValue(null)]
        public IOPins[] TenLaneIOPins { get; set; }

        [Description("Path of table rewinder controller tool.")]
        public string RewinderToolPath
        {
            get { return m_TableRewinderToolPath; }
            set
            {
                if (value != m_TableRewinderToolPath)
                {
                    m_TableRewinderToolPath = value;
                    NotifyPropertyChange();
                }
            }
        }

        private RewinderType m_RewinderType = RewinderType.Horizontal;

        [Description("Horizontal or vertical rewinder (for choosing button image)")]
        public RewinderType RewinderType
        {
            get => m_RewinderType;
            set
            {
                if (value != m_RewinderType)
                {
                    m_RewinderType = value;
                    NotifyPropertyChange();
                }
            }
        }

        private bool m_ShowNumPadForRewinderTool = false;

        [Description("Show TubeScan NumPad for rewinder tool")]
        public bool ShowNumPadForRewinderTool
        {
            get => m_ShowNumPadForRewinderTool;
            set
            {
                if (value != m_ShowNumPadForRewinderTool)
                {
                    m_ShowNumPadForRewinderTool = value;
                    NotifyPropertyChange();
                }
            }
        }
        
        /// <summary>
        /// RelaysCount is bounded by the length of this table, so adding pins here raises the
        /// maximum relay count.
        /// </summary>
        internal static readonly IOPins[] s_SolderingOrder = {
            IOPins.Output1, IOPins.Output5, IOPins.Output2, IOPins.Output3,
            IOPins.Relay6, IOPins.Relay7, IOPins.Relay8, IOPins.Relay9,
            IOPins.Relay10, IOPins.Relay11};

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Assigning non null delegate to disable nullcheck of NotifyPropertyChange method.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler((sender, args) => { });

        /// <summary>
        /// Notify changes to listeners.
        /// </summary>
        /// <param name="propertyName"></param> Name of changed property.
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            // The event is initialised with an empty handler, so it is not null here unless every
            // handler is removed. CallerMemberName supplies the calling property's name when no
            // name is passed.
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public object Clone()
        {
            // The copy is a CloneableHardwareSettings, not a HardwareSettings, so callers can use
            // it only through IHardwareSettings or ICloneable. Reflection.AssignFromOther fills it
            // from this instance.
            var result = new CloneableHardwareSettings();
            Reflection.AssignFromOther(this, result);
            return result;
        }
        /// <summary>
        /// This logger is used by the FirmwareRevision getter to warn about an unparseable
        /// ControllerVersion.
        /// </summary>
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();
    }

}
