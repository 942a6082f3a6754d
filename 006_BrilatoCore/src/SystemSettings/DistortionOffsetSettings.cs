/*
 * Holds distortion calibration offsets and measuring options, and derives per-camera information
 * and a horizontal shift from other registered settings. Initialize must run before CameraCount,
 * CameraInfo or HShift are read. It fetches the hardware, stripe camera, web viewing and scan mode
 * settings and the serial number service from the registry. Until all five resolve, Initialized
 * stays false and no change handlers are attached. Once attached, the handlers re-raise HShift
 * when the camera shift, mirroring or rotation changes, and AssignAs copies a different subset of
 * values depending on which storage location is being loaded.
 */
using System;
using System.Collections.Generic;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;

using JalbeNix;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.UserDirectoryRoaming)]
    [ObsoleteFileName("PDFValidation_DistortionCalibration_Offsets.xml")]
    public class DistortionOffsetSettings : NotifyPropertyChanged, IInitializableSettings, IAssignableSetting, IDistortionOffsetSettings
    {

        public int CameraCount => m_HardwareSettings.NumberOfStripeCamerasExpected;

        public IEnumerable<SettingsType> Types => new[] { SettingsType.DistortionOffsetSettings };

        public (string, int, int)[] CameraInfo
        {
            get
            {
                // Returns an empty array when the scan mode settings have no used-pixel widths.
                // Otherwise element i pairs camera i's serial number, left padding and used width,
                // so two cameras give [(serial0, pad0, width0), (serial1, pad1, width1)]. All
                // three source arrays must hold at least CameraCount entries.
                if (null == m_ScanModeInspectionSettings.StripeWidthNumberOfUsedPixels)
                    return Array.Empty<(string, int, int)>();

                var cameraInfo = new (string, int, int)[CameraCount];
                // CameraCount is read again from the hardware settings on each loop test.
                for (int i = 0; i < CameraCount; i++)
                {
                    cameraInfo[i] = (m_HardwareSettings.CameraSerialNumbers[i],
                                     m_ScanModeInspectionSettings.LeftPaddings[i],
                                     m_ScanModeInspectionSettings.StripeWidthNumberOfUsedPixels[i]);
                }
                return cameraInfo;
            }
        }

        private double m_CompensationFactor = 1.0;
        public double CompensationFactor
        {
            get => m_CompensationFactor;
            set
            {
                // Exact equality on doubles, so any difference, however small, is stored and
                // announced.
                if (value == m_CompensationFactor)
                    return;

                m_CompensationFactor = value;
                NotifyPropertyChange();
            }
        }

        public int HShift
        {
            get
            {
                // Nonzero only when the image is mirrored left-right, the first camera's model
                // matches and the stripe camera shift is 0. In that case the value is -8 with a
                // rotated live image and 8 otherwise; mirrored with CameraHShift 3 gives 0.
                return ((m_WebViewingSetting.MirrorLeftRight) && (HasVariableHSHift) && (m_StripeCameraSettings.CameraHShift == 0))
                          ? (m_WebViewingSetting.RotateLiveImage ? -8 : 8)
                          : 0;
            }
        }

        public bool Initialized
        {
            // True only when all five references from Initialize are non-null; a failed lookup or
            // cast leaves its field null and keeps this false.
            get { return !(null == m_SerialNumberService || null == m_HardwareSettings || null == m_StripeCameraSettings || null == m_WebViewingSetting || null == m_ScanModeInspectionSettings); }
        }

        private double m_InstallationOffsetMM;
        public double InstallationOffsetMM
        {
            get => m_InstallationOffsetMM;
            set
            {
                if (value == m_InstallationOffsetMM)
                    return;

                m_InstallationOffsetMM = value;
                NotifyPropertyChange();
            }
        }

        private double m_TubeScanWidthMM;
        public double TubeScanWidthMM
        {
            get => m_TubeScanWidthMM;
            set
            {
                if (value == m_TubeScanWidthMM)
                    return;

                m_TubeScanWidthMM = value;
                NotifyPropertyChange();
            }
        }

        private double m_WebOffsetMM;

        [StoreAsUser()]
        public double WebOffsetMM
        {
            get => m_WebOffsetMM;
            set
            {
                if (value == m_WebOffsetMM)
                    return;

                m_WebOffsetMM = value;
                NotifyPropertyChange();
            }
        }

        /// <summary>
        /// Set by Initialize and null until then, so members that read them throw if used before
        /// initialization.
        /// </summary>
        private HardwareSettings m_HardwareSettings;
        private ISerialNumberService m_SerialNumberService;
        private StripeCameraSettings m_StripeCameraSettings;
        private IScanModeInspectionSetting m_ScanModeInspectionSettings;
        private IWebViewingSettings m_WebViewingSetting;

        private bool HasVariableHSHift
        {
            // Asks the serial number service for the first configured camera's model on every
            // read, so CameraSerialNumbers needs at least one entry.
            get { return "UI325xLE-C" == m_SerialNumberService.GetCameraModel(m_HardwareSettings.CameraSerialNumbers[0]); }
        }

        //------ validation restrictions ----------

        /// <summary>
        /// User can set StripePosOnCalibationBar.
        /// </summary>
        private double m_StripePosOnCalibrationBarMM = 80;
        public double StripePosOnCalibrationBarMM
        {
            get => m_StripePosOnCalibrationBarMM;
            set
            {
                if (value == m_StripePosOnCalibrationBarMM)
                    return;
                m_StripePosOnCalibrationBarMM = value;
                NotifyPropertyChange();
            }
        }

        /// <summary>
        /// User can set SledWallThickness.
        /// </summary>
        private double m_SledWallThicknessMM = 5;
        public double SledWallThicknessMM
        {
            get => m_SledWallThicknessMM;
            set
            {
                if (value == m_SledWallThicknessMM)
                    return;
                m_SledWallThicknessMM = value;
                NotifyPropertyChange();
            }
        }

        /// <summary>
        /// User can set Front/Back measuring (adaptively, chosed by TubeScanWidthMM).
        /// </summary>
        private bool m_MeasureFromFront = true;
        public bool MeasureFromFront
        {
            get => m_MeasureFromFront;
            set
            {
                if (value == m_MeasureFromFront)
                    return;
                m_MeasureFromFront = value;
                NotifyPropertyChange();
            }
        }

        /// <summary>
        /// User can allow web movement.
        /// </summary>
        private bool m_AllowWebMovement;
        public bool AllowWebMovement
        {
            get => m_AllowWebMovement;
            set
            {
                if(value == m_AllowWebMovement)
                    return;
                m_AllowWebMovement = value;
                NotifyPropertyChange();
            }
        }

        /// <summary>
        /// Only a DistortionOffsetSettings source is used; other objects and other storage
        /// locations leave this instance unchanged. Values are copied through the property setters,
        /// so each changed value raises PropertyChanged.
        /// </summary>
        public void AssignAs(object src, StoreIn storeIn)
        {
            if (src is DistortionOffsetSettings settings)
            {
                if (StoreIn.UserDirectoryRoaming == storeIn)
                {
                    StripePosOnCalibrationBarMM = settings.StripePosOnCalibrationBarMM;
                    SledWallThicknessMM = settings.SledWallThicknessMM;
                    InstallationOffsetMM = settings.InstallationOffsetMM;
                    // The width is copied before the check below, so the check sees the incoming
                    // value.
                    TubeScanWidthMM = settings.TubeScanWidthMM;
                    AllowWebMovement = settings.AllowWebMovement;
                    if (TubeScanWidthMM <= 0) //when TubeScanWidthMM is set to 0, it means MeasureFromBackWall should be automatically set.
                    {
                        MeasureFromFront = false;
                        // Returning here skips copying the source's MeasureFromFront, so in this
                        // branch a width of 0 or less ends with measuring from the back.
                        return;
                    }
                    MeasureFromFront = settings.MeasureFromFront;
                }
                else if (StoreIn.XmlDirectories == storeIn)
                {
                    // Only WebOffsetMM is taken from this location; every other value keeps its
                    // current setting.
                    WebOffsetMM = settings.WebOffsetMM;
                }
            }
        }
        public void Initialize()
        {
            // A call after a successful one returns here, so the handlers are attached only once.
            if (Initialized)
            {
                return;
            }

            m_SerialNumberService = ServiceExtensions.Services[ServiceType.SerialNumberService] as ISerialNumberService;
            m_StripeCameraSettings = ServiceExtensions.Settings[SettingsType.StripeCameraSettings] as StripeCameraSettings;
            m_HardwareSettings = ServiceExtensions.Settings[SettingsType.HardwareSettings] as HardwareSettings;
            m_WebViewingSetting = ServiceExtensions.Settings[SettingsType.WebViewingSettings] as IWebViewingSettings;
            m_ScanModeInspectionSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspectionSettings] as IScanModeInspectionSetting;
            // If any lookup failed, no handlers are attached, and a later call repeats all five
            // lookups.
            if (Initialized)
            {
                m_StripeCameraSettings.PropertyChanged += OnStripeCameraSettingsChanged;
                m_WebViewingSetting.PropertyChanged += OnWebViewingSettingsChanged;
            }
        }

        private void OnStripeCameraSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // HShift is announced on every CameraHShift change for a matching camera model, even
            // when the computed shift stays the same.
            if ((e.PropertyName == nameof(m_StripeCameraSettings.CameraHShift)) && HasVariableHSHift)
            {
                NotifyPropertyChange(nameof(HShift));
            }
        }

        private void OnWebViewingSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Both properties feed into HShift; other web viewing changes are ignored.
                case nameof(m_WebViewingSetting.MirrorLeftRight):
                case nameof(m_WebViewingSetting.RotateLiveImage):
                    if (HasVariableHSHift)
                    {
                        NotifyPropertyChange(nameof(HShift));
                    }
                    break;
            }
        }
    }
}
