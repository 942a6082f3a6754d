/*
 * Keeps the registration zoom tool and fine-tuning settings: window size, border distance, NCC,
 * SSD or SAD method choice, correlation window and search radii. It also derives the 64x64
 * registration zone in image pixels. That derivation reads other settings objects, which
 * Initialize looks up once from the settings registry. Assign copies only the stored numbers and
 * flags between instances of this exact class.
 */
using System.Windows;
using JalbeNix.ServiceRegistry;
using PropertyChanged;
using TubeContracts.Configuration;
using System.Xml.Serialization;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.System)]
    [ObsoleteFileName(@"Core_RegistrationZoneZoomToolConfiguration_RegistrationZoneZoomToolConfiguration.xml")]
    [DoNotNotify]
    public class RegistrationZoneZoomToolSettings : IRegistrationZoneZoomToolConfiguration, IInitializableSettings
    {
        public int WindowSize { get; set; } = 400;

        public int ZoneToBorderDistanceInImagePixel { get; set; } = 60;

        public bool EnableRegistrationFineTuningNCCWeightedAveraging { get; set; } = true;

        public bool EnableRegistrationFineTuningDownsampling_SSD_SAD { get; set; }

        public int RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD { get; set; }

        public int RegistrationFineTuningWindowSizeWidth { get; set; } = 64;

        public int RegistrationFineTuningWindowSizeHeight { get; set; } = 64;

        public int RegistrationFineTuningSearchRadiusHorizontal { get; set; } = 4;

        public int RegistrationFineTuningSearchRadiusVertical { get; set; } = 4;

        /// <summary>
        /// Computed on every read and kept out of XML. It needs Initialize to have filled the
        /// settings references first. Unrotated, the top is moved by CameraRepeatY: X=100, Y=5000
        /// and CameraRepeatY=4800 give (100, 200, 64, 64).
        /// </summary>
        [XmlIgnore]
        public Rect RegistrationZoneInImagePixel
        {
            get
            {
                Rect rect = new Rect(GD.Settings.RegistrationSampleZoneX, GD.Settings.RegistrationSampleZoneY,
                    RegistrationSampleZoneWidth, RegistrationSampleZoneHeight);

                // With the live image rotated, both axes are mirrored. For a stripe width of 4096
                // and a corrected repeat height of 3000, the zone above becomes X = 4096-100-64 =
                // 3932 and Y = 3000-200-64 = 2736.
                if (m_WebViewingSettings.RotateLiveImage)
                {
                    //-Correction for flipping the camera in Vertical direction
                    return new Rect(
                                m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels - rect.Left - rect.Width, // inverse X
                                m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines - (rect.Top - GD.Production.CameraRepeatY) - rect.Height,
                                rect.Width, rect.Height);
                }
                else
                return new Rect(rect.Left,
                    rect.Top - GD.Production.CameraRepeatY,
                    rect.Width, rect.Height);
            }

        }

        #region ISystemSettings Members

        public SettingsType[] Types
        {
            get { return new[] { SettingsType.RegistrationZoneZoomTool }; }
        }

        /// <summary>
        /// Only another RegistrationZoneZoomToolSettings is copied; any other object, and null,
        /// leave this instance unchanged.
        /// </summary>
        public void Assign(object other)
        {
            RegistrationZoneZoomToolSettings settings = other as RegistrationZoneZoomToolSettings;
            if (null != settings)
            {
                WindowSize = settings.WindowSize;
                ZoneToBorderDistanceInImagePixel = settings.ZoneToBorderDistanceInImagePixel;
                EnableRegistrationFineTuningNCCWeightedAveraging = settings.EnableRegistrationFineTuningNCCWeightedAveraging;
                EnableRegistrationFineTuningDownsampling_SSD_SAD = settings.EnableRegistrationFineTuningDownsampling_SSD_SAD;
                RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD = settings.RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD;
                RegistrationFineTuningWindowSizeWidth = settings.RegistrationFineTuningWindowSizeWidth;
                RegistrationFineTuningWindowSizeHeight = settings.RegistrationFineTuningWindowSizeHeight;
                RegistrationFineTuningSearchRadiusHorizontal = settings.RegistrationFineTuningSearchRadiusHorizontal;
                RegistrationFineTuningSearchRadiusVertical = settings.RegistrationFineTuningSearchRadiusVertical;
            }
        }
        #endregion

        #region IInitializableSettings Members

        /// <summary>
        /// True only when all four lookups returned an object of the expected type. After a partial
        /// result, a later Initialize call retries every lookup.
        /// </summary>
        public bool Initialized => m_WebViewingSettings != null &&
                m_StripeCameraSettings != null &&
                m_ImageAcquisitionSettings != null &&
                m_ScanModeInspectionSettings != null;

        public void Initialize()
        {
            if (Initialized)
                return;

            // The lookups use as-casts, so an entry that is missing or of another type stays null
            // and keeps Initialized false.
            m_WebViewingSettings = ServiceExtensions.Settings[SettingsType.WebViewing] as IWebViewingSettings;
            m_StripeCameraSettings = ServiceExtensions.Settings[SettingsType.StripeCamera] as StripeCameraSettings;
            m_ImageAcquisitionSettings = ServiceExtensions.Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;
            m_ScanModeInspectionSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
        }

        #endregion

        private IWebViewingSettings m_WebViewingSettings;
        private StripeCameraSettings m_StripeCameraSettings;
        private IImageAcquisitionSettings m_ImageAcquisitionSettings;
        private IScanModeInspectionSetting m_ScanModeInspectionSettings;
        /// <summary>
        /// The zone size is fixed at 64 by 64 pixels and is not stored with the settings.
        /// </summary>
        private const int RegistrationSampleZoneWidth = 64;
        private const int RegistrationSampleZoneHeight = 64;
    }
}
