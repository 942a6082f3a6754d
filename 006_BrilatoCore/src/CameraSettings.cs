/*
 * Holds camera configuration values that are marked for storage in the global configuration and
 * report Configuration as their settings type. Each setter stores its value and raises
 * NotifyPropertyChange only when the stored value actually changes. Two of the setters clamp their
 * input before that comparison. UseVision combines a stored flag with the command line, so it is
 * computed on every read and raises no notification of its own.
 */
using System;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;
using AuxiliaryFunctions;
using System.ComponentModel;
using System.Threading;
using JalbeNix.ServiceRegistry;


namespace Brilato.Core
{
    /// <summary>
    /// This class holds the camera settings
    /// </summary>
    [StoreInAttribute(StoreIn.GlobalConfig)]
    public class CameraSettings : NotifyPropertyChanged, ISettings, TubeContracts.Hardware.ICameraSettings
    {
        #region Fields
        private bool m_ApplyMirroringOnCamera;
        private bool m_VisionInterfaceEnabled;


        private string m_BayerFilter;

        /// <summary>
        /// The default of -1 is also the lowest value the BlackLevelOffset setter accepts.
        /// </summary>
        private int m_BlackLevelOffset = -1;
        private bool m_BlackLevelModeAuto = true;


        private int m_NumberOfMissingTriggerAsEmergencyError = 1;
        private bool m_EnableStripeCamerasMissingTriggerDetection = true;

        /// <summary>
        /// Default priorities are Highest for the camera thread and AboveNormal for stripe copying
        /// and data processing; the priority setters accept any ThreadPriority without checks.
        /// </summary>
        private ThreadPriority m_CameraThreadPriority = ThreadPriority.Highest;
        private ThreadPriority m_StripeCopyThreadPriority = ThreadPriority.AboveNormal;
        private ThreadPriority m_DataProcessingThreadPriority = ThreadPriority.AboveNormal;
        private bool m_CombineStripes = true;
        private int m_CopyThreadCount = -1;

        /// <summary>
        /// Construction leaves every field at its initializer default; the command line is not read
        /// until UseVision is queried.
        /// </summary>
        public CameraSettings()
        {
        }
        #endregion //Fields
        /// <summary>
        /// A new one-element array is returned on each read.
        /// </summary>
        public System.Collections.Generic.IEnumerable<SettingsType> Types => new[] { SettingsType.Configuration };

        /// <summary>
        /// Numeric threshold to be used by the underlying camera for the black level offset calculation
        /// </summary>
        public int BlackLevelOffset
        {
            get => m_BlackLevelOffset;
            set
            {
                // The value is clamped into -1..255 before the comparison, so 300 is stored as 255
                // and -5 as -1. Assigning 400 while 255 is already stored changes nothing and
                // raises no notification.
                value = AuxMath.LimitValue(value, -1, 255);

                if (value != m_BlackLevelOffset)
                {
                    m_BlackLevelOffset = value;
                    // The notification comes after the store, so listeners that read the property
                    // see the new value.
                    NotifyPropertyChange();
                }
            }
        }

        public bool BlackLevelModeAuto
        {
            get => m_BlackLevelModeAuto;
            set
            {
                // Writing the value that is already stored is a no-op, as in every other setter
                // here.
                if (value != m_BlackLevelModeAuto)
                {
                    m_BlackLevelModeAuto = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool ApplyMirroringOnCamera
        {
            get => m_ApplyMirroringOnCamera;
            set
            {
                if (value != m_ApplyMirroringOnCamera)
                {
                    m_ApplyMirroringOnCamera = value;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// A property to control the VisionInterface wether on line processing or off line processing
        /// should be employed
        /// </summary>
        public Boolean VisionInterfaceEnabled
        {
            get => m_VisionInterfaceEnabled;
            set
            {
                // Only this flag's own change is notified; UseVision, which reads the flag, raises
                // nothing when its result flips.
                if (value != m_VisionInterfaceEnabled)
                {
                    m_VisionInterfaceEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// A readonly property to know wether or not we need the VisionInterface active and running!
        /// </summary>
        public Boolean UseVision => VisionInterfaceEnabled && !CommandLineParser.Arguments.Instance["usesim *(\\S+) *(\\d*) *(\\d*)"].IsSet;

        public bool EnableStripeCamerasMissingTriggerDetection
        {
            get { return m_EnableStripeCamerasMissingTriggerDetection; }
            set
            {
                if(value != m_EnableStripeCamerasMissingTriggerDetection)
                {
                    m_EnableStripeCamerasMissingTriggerDetection = value;
                    NotifyPropertyChange();
                }
            }
        }

        public int NumberOfMissingTriggerAsEmergencyError
        {
            get { return m_NumberOfMissingTriggerAsEmergencyError; }
            set 
            { 
                // The value is clamped into 1..4, so 0 becomes 1 and 10 becomes 4; the field
                // default of 1 lies inside that range.
                value = AuxMath.LimitValue(value, (int)1, (int)4);
                
                if(value != m_NumberOfMissingTriggerAsEmergencyError)
                {
                    m_NumberOfMissingTriggerAsEmergencyError = value;
                    NotifyPropertyChange();
                }
            }
        }

        public ThreadPriority CameraThreadPriority
        {
            get => m_CameraThreadPriority;
            set
            {
                if (value != m_CameraThreadPriority) 
                {
                    m_CameraThreadPriority = value;
                    NotifyPropertyChange();
                }
            }
        }

        public ThreadPriority StripeCopyThreadPriority
        {
            get => m_StripeCopyThreadPriority;
            set
            {
                if (value != m_StripeCopyThreadPriority)
                {
                    m_StripeCopyThreadPriority = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("Number of threads to use for copying stripes. 0 copies synchronously from camera thread. -1 uses default number of threads dependent o cpu cores")]
        public int CopyThreadCount
        {
            get { return m_CopyThreadCount; }
            set 
            {
                // Unlike the two clamped setters, this one enforces no range, so any int,
                // including values below -1, is stored as given.
                if(value != m_CopyThreadCount)
                {
                    m_CopyThreadCount = value;
                    NotifyPropertyChange();
                }
            }
        }

        public ThreadPriority DataProcessingThreadPriority
        {
            get => m_DataProcessingThreadPriority;
            set
            {
                if(value != m_DataProcessingThreadPriority)
                {
                    m_DataProcessingThreadPriority = value;
                    NotifyPropertyChange();
                }
            }
        }


        public bool CombineStripes
        {
            get => m_CombineStripes;
            set
            {
                if (value != m_CombineStripes)
                {
                    m_CombineStripes = value;
                    NotifyPropertyChange();
                }
            }
        }

        public string BayerFilter
        {
            get => m_BayerFilter;
            set
            {
                // String != compares by value, so assigning an equal string raises no
                // notification. Null is accepted, and null is also the starting value.
                if (value != m_BayerFilter)
                {
                    m_BayerFilter = value;
                    NotifyPropertyChange();
                }
            }
        }
    }
}
