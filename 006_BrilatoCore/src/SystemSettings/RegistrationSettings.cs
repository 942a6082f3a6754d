/*
 * Holds the registration settings (fine and coarse registration parameters, histogram bounds,
 * lateral web movement window and the X/Y tolerance queue values) as properties that raise change
 * notifications. Several read-only properties are computed from these values together with other
 * settings objects and a reference image service that Initialize fetches from the service
 * registry. Those references stay null until Initialize succeeds, so the properties that
 * dereference them must not be read before then. Once initialized, the class listens to the other
 * objects' PropertyChanged events and re-raises notifications for whichever of its own derived
 * values read the changed input. Clone passes this object and a plain-property snapshot class to a
 * reflection helper.
 */
using AuxiliaryFunctions;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;
using Size = System.Drawing.Size;

namespace Brilato.Core.SystemSettings
{
    /// <summary>
    /// Every writable property follows one pattern: compare with the stored value, and only if it
    /// differs assign it and raise a notification for itself and for each derived property that
    /// reads it. Assigning an equal value therefore raises nothing.
    /// </summary>
    [StoreIn(TubeContracts.IO.StoreIn.ServiceConfiguration)]
    [ObsoleteFileName("Core_RegistrationZoneZoomToolConfiguration_RegistrationZoneZoomToolConfiguration.xml")]
    [ObsoleteFileName("RegistrationZoneZoomToolSettings.xml")]
    public class RegistrationSettings : NotifyPropertyChanged, IRegistrationZoomToolSettings, IInitializableSettings
    {
        #region Private variables

        private bool m_AutoDetectRegistrationZone = false;
        private bool m_EnableRegistrationFineTuning = true;
        private bool m_EnableRegistrationFineTuningDownsampling_SSD_SAD;
        private bool m_EnableRegistrationFineTuningNCCWeightedAveraging = true;
        /// <summary>
        /// This field and the other service-backed references below are null until Initialize fills
        /// all of them; any computed property that dereferences them throws before that.
        /// </summary>
        private HardwareSettings m_HardwareSettings;
        private bool m_HistogramUseSquaresForX = false;
        private bool m_HistogramUseSquaresForY = false;
        private int m_HistoYLimitBottom_px;
        private int m_HistoYLimitTop_px;
        private bool m_DisableXCoarseRegistration;
        private bool m_DisableYCoarseRegistration;
        private IImageAcquisitionSettings m_ImageAcquisitionSettings;
        /// <summary>
        /// Default 1 selects SSD according to the property's description; the value is stored as
        /// given, with no range check against 0 to 2.
        /// </summary>
        private int m_RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD = 1;
        private int m_RegistrationFineTuningSearchRadiusHorizontal = 16;
        private int m_RegistrationFineTuningSearchRadiusVertical = 16;
        private int m_RegistrationFineTuningWindowSizeHeight = 64;
        private int m_RegistrationFineTuningWindowSizeWidth = 64;
        private int m_RegistrationSampleZoneX;
        private int m_RegistrationSampleZoneY;
        private IScanModeInspectionSetting m_ScanModeInspectionSettings;
        /// <summary>
        /// Equal to the default window width of 64, so HistogramLeft starts out equal to
        /// RegistrationSampleZoneX because (64 - 64) / 2 = 0.
        /// </summary>
        private int m_HistogramWidth = 64;
        private double m_WebMovementLimit_mm = 10.0;
        /// <summary>
        /// Stays 0 until Initialize overwrites it from the camera resolution, or until the setter
        /// assigns it.
        /// </summary>
        private double m_WebMovementXMax_mm;
        private IWebViewingSettings m_WebViewingSettings;
        private int m_XTQCapacity = 5;
        private double m_XTQMedianAcceptableTolerance = 20.0;
        private double m_XTQStartAcceptableTolerance = 20.0;
        private int m_XTQSwitchCount = 2;
        private bool m_DisableXSynchronisation;
        private bool m_DisableYSynchronisation;
        private double m_YTQMedianAcceptableTolerance = 5.0;
        private double m_YTQStartAcceptableTolerance = 25.0;
        private int m_YTQSwitchCount = 1;
        /// <summary>
        /// These UI sizing fields use a different naming style from the m_ fields, and their
        /// properties carry no StoreAsUser attribute.
        /// </summary>
        private double registrationSampleZoneUIHeight_mm = 12.0;
        private double registrationSampleZoneUIWidth_mm = 12.0;
        /// <summary>
        /// Default size of the zoom window in screen pixels, read through WindowSize.
        /// </summary>
        private int windowSize = 400;
        /// <summary>
        /// Default margin in image pixels between the zone and the zoom window border, read through
        /// ZoneToBorderDistanceInImagePixel.
        /// </summary>
        private int zoneToBorderDistanceInImagePixel = 60;

        private IReferenceImageService m_ReferenceImageService;
        private IRollSettings m_RollSettings;

        private ICylinderSetting m_CylinderSettings;

        #endregion Private variables

        #region Public properties

        //setting 1 --------------------------------------------------

        [Description("Enables the fine registration.")]
        [StoreAsUser]
        public bool EnableRegistrationFineTuning
        {
            get => m_EnableRegistrationFineTuning;
            set
            {
                if (value != m_EnableRegistrationFineTuning)
                {
                    m_EnableRegistrationFineTuning = value;
                    NotifyPropertyChange(nameof(EnableRegistrationFineTuning));
                }
            }
        }

        //setting 3 --------------------------------------------------

        [Description("if enabled, the NCC method will use weighting values per channel for RGB to Gray conversion during registration.")]
        [StoreAsUser]
        public bool EnableRegistrationFineTuningNCCWeightedAveraging
        {
            get => m_EnableRegistrationFineTuningNCCWeightedAveraging;
            set
            {
                if (value != m_EnableRegistrationFineTuningNCCWeightedAveraging)
                {
                    m_EnableRegistrationFineTuningNCCWeightedAveraging = value;
                    NotifyPropertyChange(nameof(EnableRegistrationFineTuningNCCWeightedAveraging));
                }
            }
        }

        //setting 4 --------------------------------------------------

        [Description("if enabled for SSD and SAD methods, the registration is done in 2 steps. In 1st step the registration is done on 2x2 downscaled images. In 2nd step, the registration is done on the camera resolution image using the results from the Step 1.")]
        [StoreAsUser]
        public bool EnableRegistrationFineTuningDownsampling_SSD_SAD
        {
            get => m_EnableRegistrationFineTuningDownsampling_SSD_SAD;
            set
            {
                if (value != m_EnableRegistrationFineTuningDownsampling_SSD_SAD)
                {
                    m_EnableRegistrationFineTuningDownsampling_SSD_SAD = value;
                    NotifyPropertyChange(nameof(EnableRegistrationFineTuningDownsampling_SSD_SAD));
                }
            }
        }

        [Description("Find position of registration zone if no previous reference image is existing.")]
        [StoreAsUser]
        public bool AutoDetectRegistrationZone
        {
            get => m_AutoDetectRegistrationZone;

            set
            {
                if (value != m_AutoDetectRegistrationZone)
                {
                    m_AutoDetectRegistrationZone = value;
                    NotifyPropertyChange(nameof(AutoDetectRegistrationZone));
                }
            }
        }

        //setting 5 --------------------------------------------------

        [Description("Define the method to be used for fine registration:\n" +
                     " 0- Normalized Cross Corrlaton(NCC). Slowest and less sensitive to lighting fluctuations\n" +
                     " 1- Sum of Squared Differences(SSD)\n" +
                     " 2- Sum of Absolute Differences(SAD). Fastest.")]
        [StoreAsUser]
        public int RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD
        {
            get => m_RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD;
            set
            {
                if (value != m_RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD)
                {
                    m_RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD = value;
                    NotifyPropertyChange(nameof(RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD));
                }
            }
        }

        //setting 6 --------------------------------------------------

        [Description("The width of fine registrtion window in terms of pixels. Note: the NCC method works with values in multiple of 32. If the entered value is not in multiple of 32, it will be adjusted to the next multiple of 32 internally by Tubescan.")]
        [StoreAsUser]
        public int RegistrationFineTuningWindowSizeWidth
        {
            get => m_RegistrationFineTuningWindowSizeWidth;
            set
            {
                if (value != m_RegistrationFineTuningWindowSizeWidth)
                {
                    m_RegistrationFineTuningWindowSizeWidth = value;
                    NotifyPropertyChange(nameof(RegistrationFineTuningWindowSizeWidth));
                }
            }
        }
        //setting 7 --------------------------------------------------

        [Description("The height of fine registrtion window in terms of pixels.")]
        [StoreAsUser]
        public int RegistrationFineTuningWindowSizeHeight
        {
            get => m_RegistrationFineTuningWindowSizeHeight;
            set
            {
                if (value != m_RegistrationFineTuningWindowSizeHeight)
                {
                    m_RegistrationFineTuningWindowSizeHeight = value;
                    NotifyPropertyChange(nameof(RegistrationFineTuningWindowSizeHeight));

                    // HistoYRegStop adds RegistrationZoneInImagePixel.Height, which is this value,
                    // so a height change must also refresh the stop row.
                    NotifyPropertyChange(nameof(HistoYRegStop));
                }
            }
        }

        /// <summary>
        /// Both sizes are built anew on every read from their two component properties; width 64
        /// and height 64 give Size(64, 64).
        /// </summary>
        public Size RegistrationFineTuningWindowSize => new Size(RegistrationFineTuningWindowSizeWidth, RegistrationFineTuningWindowSizeHeight);
        public Size RegistrationFineTuningSearchRadius => new Size(RegistrationFineTuningSearchRadiusHorizontal, RegistrationFineTuningSearchRadiusVertical);

        //setting 9 --------------------------------------------------

        [Description("The horizontal search radius of fine registrtion in terms of pixels. Note: for the case of the NCC method, regardless of entered value, it will be set to 4 internally by Tubescan.")]
        [StoreAsUser]
        public int RegistrationFineTuningSearchRadiusHorizontal
        {
            get => m_RegistrationFineTuningSearchRadiusHorizontal;
            set
            {
                if (value != m_RegistrationFineTuningSearchRadiusHorizontal)
                {
                    m_RegistrationFineTuningSearchRadiusHorizontal = value;
                    NotifyPropertyChange(nameof(RegistrationFineTuningSearchRadiusHorizontal));
                }
            }
        }

        //setting 10 --------------------------------------------------

        [Description("The vertical search radius of fine registrtion in terms of pixels. Note: for the case of the NCC method, regardless of entered value, it will be set to 4 internally by Tubescan.")]
        [StoreAsUser]
        public int RegistrationFineTuningSearchRadiusVertical
        {
            get => m_RegistrationFineTuningSearchRadiusVertical;
            set
            {
                if (value != m_RegistrationFineTuningSearchRadiusVertical)
                {
                    m_RegistrationFineTuningSearchRadiusVertical = value;
                    NotifyPropertyChange(nameof(RegistrationFineTuningSearchRadiusVertical));
                }
            }
        }

        /// <summary>
        /// Centres the histogram horizontally inside the fine registration window using integer
        /// division. With X = 100, window width 64 and histogram width 32 the result is 100 + 16 =
        /// 116. An odd difference truncates toward zero: (64 - 33) / 2 = 15. A histogram wider than
        /// the window gives a negative offset, so width 96 yields 100 - 16 = 84.
        /// </summary>
        public int HistogramLeft => RegistrationSampleZoneX + (RegistrationFineTuningWindowSizeWidth - HistogramWidth) / 2;

        [Description("Use sum of squares (SSD) instead of sum of absolute differences (SAD) for horizontal coarse registration.")]
        [StoreAsUser]
        public bool HistogramUseSquaresForX
        {
            get => m_HistogramUseSquaresForX;
            set
            {
                if (value != m_HistogramUseSquaresForX)
                {
                    m_HistogramUseSquaresForX = value;
                    NotifyPropertyChange(nameof(HistogramUseSquaresForX));
                }
            }
        }

        [Description("Use sum of squares (SSD) instead of sum of absolute differences (SAD) for vertical coarse registration.")]
        [StoreAsUser]
        public bool HistogramUseSquaresForY
        {
            get => m_HistogramUseSquaresForY;
            set
            {
                if (value != m_HistogramUseSquaresForY)
                {
                    m_HistogramUseSquaresForY = value;
                    NotifyPropertyChange(nameof(HistogramUseSquaresForY));
                }
            }
        }
        [Description("Number of pixel above the fine registration zone rectangle to be considered for coarse registration.\n" +
                    "Set 'HistoYLimitTop_px' and 'HistoYLimitBottom_px' to '0' to use entire camera image height.")]
        [StoreAsUser]

        public int HistoYLimitTop_px
        {
            get => m_HistoYLimitTop_px;
            set
            {
                if (value != m_HistoYLimitTop_px)
                {
                    m_HistoYLimitTop_px = value;
                    NotifyPropertyChange(nameof(HistoYLimitTop_px));
                    // The top limit feeds only HistoYRegStart, while both limits feed
                    // IsHistoYFullHeight through ConsiderHistoYReg.
                    NotifyPropertyChange(nameof(HistoYRegStart));

                    NotifyPropertyChange(nameof(IsHistoYFullHeight));
                }
            }
        }

        [Description("Number of pixel below the fine registration zone rectangle to be considered for coarse registration.\n" +
                    "Set 'HistoYLimitTop_px' and 'HistoYLimitBottom_px' to '0' to use entire camera image height.")]
        [StoreAsUser]
        public int HistoYLimitBottom_px
        {
            get => m_HistoYLimitBottom_px;
            set
            {
                if (value != m_HistoYLimitBottom_px)
                {
                    m_HistoYLimitBottom_px = value;
                    NotifyPropertyChange(nameof(HistoYLimitBottom_px));
                    // The bottom limit feeds only HistoYRegStop on the stop side, plus
                    // IsHistoYFullHeight through ConsiderHistoYReg.
                    NotifyPropertyChange(nameof(HistoYRegStop));
                    NotifyPropertyChange(nameof(IsHistoYFullHeight));
                }
            }
        }

        [Description("Allows to ignore the horizontal result of histogram registration.")]
        [StoreAsUser]
        public bool DisableXCoarseRegistration
        {
            get => m_DisableXCoarseRegistration;
            set
            {
                if (value != m_DisableXCoarseRegistration)
                {
                    m_DisableXCoarseRegistration = value;
                    NotifyPropertyChange(nameof(DisableXCoarseRegistration));
                    // CoarseRegistrationEnabled and IsHistoYFullHeight are both computed from the
                    // two disable flags, so both are re-raised.
                    NotifyPropertyChange(nameof(CoarseRegistrationEnabled));

                    NotifyPropertyChange(nameof(IsHistoYFullHeight));
                }
            }
        }

        [Description("Allows to ignore the vertical result of histogram registration.")]
        [StoreAsUser]
        public bool DisableYCoarseRegistration
        {
            get => m_DisableYCoarseRegistration;
            set
            {
                if (value != m_DisableYCoarseRegistration)
                {
                    m_DisableYCoarseRegistration = value;
                    NotifyPropertyChange(nameof(DisableYCoarseRegistration));
                    // Mirrors the X flag: each derived value that reads either disable flag is
                    // notified.
                    NotifyPropertyChange(nameof(CoarseRegistrationEnabled));
                    NotifyPropertyChange(nameof(IsHistoYFullHeight));
                }
            }
        }

        [Browsable(false)]
        public bool CoarseRegistrationEnabled => !DisableXCoarseRegistration || !DisableYCoarseRegistration;

        [Browsable(false)]
        public bool IsHistoYFullHeight => !ConsiderHistoYReg && CoarseRegistrationEnabled;

        [Browsable(false)]
        public int HistoYRegStart => HistoYLimitTop_px >= 1 ? Math.Max(0, RegistrationSampleZoneY - HistoYLimitTop_px) : 0;

        [Browsable(false)]
        public int HistoYRegStop => HistoYLimitBottom_px >= 1 ? Math.Min(m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines, RegistrationSampleZoneY + (int)RegistrationZoneInImagePixel.Height + HistoYLimitBottom_px) : m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines;

        [Browsable(false)]
        public bool ConsiderHistoYReg => HistoYLimitTop_px >= 1 && HistoYLimitBottom_px >= 1;

        [Description("Histogram width in pixels.")]
        [StoreAsUser]
        public int HistogramWidth
        {
            get => m_HistogramWidth;
            set
            {
                if (value != m_HistogramWidth)
                {
                    m_HistogramWidth = value;
                    NotifyPropertyChange(nameof(HistogramWidth));
                    // HistogramLeft subtracts the histogram width, so it changes with it.
                    NotifyPropertyChange(nameof(HistogramLeft));
                }
            }
        }

        /// <summary>
        /// True only when all seven references are non-null. Initialize uses this both as its
        /// early-exit guard and to decide whether to attach its event handlers.
        /// </summary>
        public bool Initialized => m_WebViewingSettings != null && m_ScanModeInspectionSettings != null &&
            m_ImageAcquisitionSettings != null && m_HardwareSettings != null && m_ReferenceImageService != null
            && m_RollSettings != null && m_CylinderSettings != null;

        /// <summary>
        /// Stored and notified like the others but carries no StoreAsUser attribute, and nothing
        /// else in this class reads it.
        /// </summary>
        [Description("The height of the interactive area around the registration zone in mm (assuming a screen resolution of 96 dpi).")]
        public double RegistrationSampleZoneUIHeight_mm
        {
            get => registrationSampleZoneUIHeight_mm;
            set
            {
                if (registrationSampleZoneUIHeight_mm != value)
                {
                    registrationSampleZoneUIHeight_mm = value;
                    NotifyPropertyChange(nameof(RegistrationSampleZoneUIHeight_mm));
                }
            }
        }

        [Description("The width of the interactive area around the registration zone in mm (assuming a screen resolution of 96 dpi).")]
        public double RegistrationSampleZoneUIWidth_mm
        {
            get => registrationSampleZoneUIWidth_mm;
            set
            {
                if (registrationSampleZoneUIWidth_mm != value)
                {
                    registrationSampleZoneUIWidth_mm = value;
                    NotifyPropertyChange(nameof(RegistrationSampleZoneUIWidth_mm));
                }
            }
        }

        /// <summary>
        /// Top-left X of the fine registration zone in image pixels. It feeds
        /// RegistrationZoneInImagePixel and HistogramLeft.
        /// </summary>
        [StoreAsUser]
        public int RegistrationSampleZoneX
        {
            get => m_RegistrationSampleZoneX;
            set
            {
                if (m_RegistrationSampleZoneX != value)
                {
                    m_RegistrationSampleZoneX = value;
                    NotifyPropertyChange(nameof(RegistrationSampleZoneX));
                    NotifyPropertyChange(nameof(RegistrationZoneInImagePixel));
                    NotifyPropertyChange(nameof(HistogramLeft));
                }
            }
        }

        /// <summary>
        /// Top-left Y of the zone. It feeds the zone rectangle and both histogram row bounds, so
        /// all of them are re-raised.
        /// </summary>
        [StoreAsUser]
        public int RegistrationSampleZoneY
        {
            get => m_RegistrationSampleZoneY;
            set
            {
                if (m_RegistrationSampleZoneY != value)
                {
                    m_RegistrationSampleZoneY = value;
                    NotifyPropertyChange(nameof(RegistrationSampleZoneY));
                    NotifyPropertyChange(nameof(RegistrationZoneInImagePixel));
                    NotifyPropertyChange(nameof(HistoYRegStart));
                    NotifyPropertyChange(nameof(HistoYRegStop));
                }
            }
        }

        public Rect RegistrationZoneInImagePixel
        {
            get
            {
                // Starts from the stored corner plus the fine registration window size. Only the
                // position is transformed below; width and height pass through unchanged.
                Rect rect = new Rect(RegistrationSampleZoneX, RegistrationSampleZoneY, RegistrationFineTuningWindowSizeWidth, RegistrationFineTuningWindowSizeHeight);
                // When the live image is rotated, the zone is mirrored in both axes. With a stripe
                // width of 2000, X = 100 and width 64, left becomes 2000 - 100 - 64 = 1836. With a
                // repeat height of 1000, Y = 300, CameraRepeatY = 100 and height 64, top becomes
                // 1000 - (300 - 100) - 64 = 736.
                if (m_WebViewingSettings.RotateLiveImage)
                {
                    return new Rect(m_ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels - rect.Left - rect.Width
                        , m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines - (rect.Top - m_ReferenceImageService.CameraRepeatY) - rect.Height
                        , rect.Width
                        , rect.Height
                        );
                }
                else
                {
                    // Unrotated, only the vertical offset CameraRepeatY is removed, so X = 100 and
                    // Y = 300 with CameraRepeatY = 100 give (100, 200).
                    return new Rect(rect.Left
                        , rect.Top - m_ReferenceImageService.CameraRepeatY
                        , rect.Width
                        , rect.Height
                        );
                }
            }
        }

        /// <summary>
        /// A new single-element array is returned on each read.
        /// </summary>
        public System.Collections.Generic.IEnumerable<SettingsType> Types => new[] { SettingsType.RegistrationSettings };

        /// <summary>
        /// Serves as the upper bound passed to AuxMath.LimitValue in the WebMovementXMax_mm setter,
        /// which can also raise it. It has no StoreAsUser attribute.
        /// </summary>
        public double WebMovementLimit_mm
        {
            get => m_WebMovementLimit_mm;
            set
            {
                if (value != m_WebMovementLimit_mm)
                {
                    m_WebMovementLimit_mm = value;
                    NotifyPropertyChange(nameof(WebMovementLimit_mm));
                }
            }
        }

        [Description("Allowed web movement in both directions in pixels -> movement window is 2 x LateralWebMovementmax")]
        public int WebMovementXMax => (int)(WebMovementXMax_mm / m_HardwareSettings.StripeCameraResolutionMM);

        [Description("Allowed web movement in both directions in pixels -> movement window is 2 x LateralWebMovementmax. Measure is in millimeter.")]
        [StoreAsUser]
        public double WebMovementXMax_mm
        {
            get => m_WebMovementXMax_mm;
            set
            {
                // The incoming value goes through AuxMath.LimitValue with bounds 0 and
                // WebMovementLimit_mm and is then rounded to one decimal. If the result reaches
                // the limit, the limit is raised to the result's ceiling; a value of 9.6 with a
                // limit of 9.6 moves the limit to 10. This happens before the equality check, so
                // it can occur even when the stored value is unchanged.
                value = Math.Round(AuxMath.LimitValue(value, 0.0, WebMovementLimit_mm), 1);
                if (value >= WebMovementLimit_mm)
                {
                    WebMovementLimit_mm = Math.Ceiling(value);
                }
                if (value != m_WebMovementXMax_mm)
                {
                    // The three pixel values are captured before assignment, so that afterwards
                    // only those that actually changed are notified. They are computed only when
                    // m_HardwareSettings exists because WebMovementXMax divides by its resolution;
                    // before Initialize, only WebMovementXMax_mm is notified.
                    int oldWebMovementXMax = 0;
                    int oldStart = 0;
                    int oldStop = 0;
                    if (m_HardwareSettings != null)
                    {
                        oldWebMovementXMax = WebMovementXMax;
                        oldStart = WebMovementXStart;
                        oldStop = WebMovementXStop;
                    }

                    // assign and notify
                    m_WebMovementXMax_mm = value;
                    NotifyPropertyChange(nameof(WebMovementXMax_mm));

                    if (m_HardwareSettings != null)
                    {
                        if (oldWebMovementXMax != WebMovementXMax)
                        {
                            NotifyPropertyChange(nameof(WebMovementXMax));
                        }
                        if (oldStart != WebMovementXStart)
                        {
                            NotifyPropertyChange(nameof(WebMovementXStart));
                        }
                        if (oldStop != WebMovementXStop)
                        {
                            NotifyPropertyChange(nameof(WebMovementXStop));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lower edge of the accepted movement window: the pixel maximum shrunk by
        /// XTQStartAcceptableTolerance percent and truncated. It is forced strictly below the
        /// maximum. A maximum of 40 with a tolerance of 20 gives 32; a tolerance of 0 gives 40,
        /// which becomes 39; a maximum of 0 gives -1.
        /// </summary>
        public int WebMovementXStart
        {
            get
            {
                int ret = WebMovementXMax;
                int start = (int)(ret * (1d - (XTQStartAcceptableTolerance / 100d)));
                if (start >= ret)
                {
                    return ret - 1;
                }
                else
                {
                    return start;
                }
            }
        }

        /// <summary>
        /// Upper edge: the maximum grown by the same percentage and truncated, and forced strictly
        /// above the maximum. A maximum of 40 with a tolerance of 20 gives 48; a tolerance of 0
        /// gives 41; a maximum of 0 gives 1.
        /// </summary>
        public int WebMovementXStop
        {
            get
            {
                int ret = WebMovementXMax;
                int stop = (int)(ret * (1d + (XTQStartAcceptableTolerance / 100d)));
                if (stop <= ret)
                {
                    return ret + 1;
                }
                else
                {
                    return stop;
                }
            }
        }

        /// <summary>
        /// Stored only for consumers of the zoom tool settings; nothing in this class reads it, and
        /// it has no StoreAsUser attribute.
        /// </summary>
        [Description("The size of the registration zoom window in screen pixels.")]
        public int WindowSize
        {
            get => windowSize;
            set
            {
                if (value != windowSize)
                {
                    windowSize = value;
                    NotifyPropertyChange(nameof(WindowSize));
                }
            }
        }

        /// <summary>
        /// Independent of DisableXCoarseRegistration: it notifies only itself and feeds no derived
        /// property here.
        /// </summary>
        [Description("Disables the coarse registration in horizontal direction.")]
        [StoreAsUser]
        public bool DisableXSynchronisation
        {
            get => m_DisableXSynchronisation;
            set
            {
                if (value != m_DisableXSynchronisation)
                {
                    m_DisableXSynchronisation = value;
                    NotifyPropertyChange(nameof(DisableXSynchronisation));
                }
            }
        }

        /// <summary>
        /// Like the X flag, it is separate from DisableYCoarseRegistration and drives no derived
        /// value in this class.
        /// </summary>
        [Description("Disables the coarse registration in vertical direction.")]
        [StoreAsUser]
        public bool DisableYSynchronisation
        {
            get => m_DisableYSynchronisation;
            set
            {
                if (value != m_DisableYSynchronisation)
                {
                    m_DisableYSynchronisation = value;
                    NotifyPropertyChange(nameof(DisableYSynchronisation));
                }
            }
        }

        /// <summary>
        /// This and the other queue values (median tolerances, switch counts, Y start tolerance)
        /// are only stored and notified here. XTQStartAcceptableTolerance is the exception, since
        /// the movement window edges read it.
        /// </summary>
        [Description("length of queue")]
        [StoreAsUser]
        public int XTQCapacity
        {
            get => m_XTQCapacity;
            set
            {
                if (value != m_XTQCapacity)
                {
                    m_XTQCapacity = value;
                    NotifyPropertyChange(nameof(XTQCapacity));
                }
            }
        }

        [Description("comparision with calculated median in percent!")]
        [StoreAsUser]
        public double XTQMedianAcceptableTolerance
        {
            get => m_XTQMedianAcceptableTolerance;
            set
            {
                if (value != m_XTQMedianAcceptableTolerance)
                {
                    m_XTQMedianAcceptableTolerance = value;
                    NotifyPropertyChange(nameof(XTQMedianAcceptableTolerance));
                }
            }
        }

        [Description("comparision with start value in percent!")]
        [StoreAsUser]
        public double XTQStartAcceptableTolerance
        {
            get => m_XTQStartAcceptableTolerance;
            set
            {
                if (value != m_XTQStartAcceptableTolerance)
                {
                    // Uses the same before-and-after comparison as WebMovementXMax_mm, limited to
                    // the two window edges because the pixel maximum does not read this tolerance.
                    int oldStart = 0;
                    int oldStop = 0;
                    if (m_HardwareSettings != null)
                    {
                        oldStart = WebMovementXStart;
                        oldStop = WebMovementXStop;
                    }

                    // assign and notify
                    m_XTQStartAcceptableTolerance = value;
                    NotifyPropertyChange(nameof(XTQStartAcceptableTolerance));

                    if (m_HardwareSettings != null)
                    {
                        if (oldStart != WebMovementXStart)
                        {
                            NotifyPropertyChange(nameof(WebMovementXStart));
                        }
                        if (oldStop != WebMovementXStop)
                        {
                            NotifyPropertyChange(nameof(WebMovementXStop));
                        }
                    }
                }
            }
        }

        [Description("how many values should be compared with start value")]
        [StoreAsUser]
        public int XTQSwitchCount
        {
            get => m_XTQSwitchCount;
            set
            {
                if (value != m_XTQSwitchCount)
                {
                    m_XTQSwitchCount = value;
                    NotifyPropertyChange(nameof(XTQSwitchCount));
                }
            }
        }

        [Description("comparision with calculated median in percent!")]
        [StoreAsUser]
        public double YTQMedianAcceptableTolerance
        {
            get => m_YTQMedianAcceptableTolerance;
            set
            {
                if (value != m_YTQMedianAcceptableTolerance)
                {
                    m_YTQMedianAcceptableTolerance = value;
                    NotifyPropertyChange(nameof(YTQMedianAcceptableTolerance));
                }
            }
        }

        [Description("comparision with start value in percent")]
        [StoreAsUser]
        public double YTQStartAcceptableTolerance
        {
            get => m_YTQStartAcceptableTolerance;
            set
            {
                if (value != m_YTQStartAcceptableTolerance)
                {
                    m_YTQStartAcceptableTolerance = value;
                    NotifyPropertyChange(nameof(YTQStartAcceptableTolerance));
                }
            }
        }

        [Description("how many values should be compared with start value")]
        [StoreAsUser]
        public int YTQSwitchCount
        {
            get => m_YTQSwitchCount;
            set
            {
                if (value != m_YTQSwitchCount)
                {
                    m_YTQSwitchCount = value;
                    NotifyPropertyChange(nameof(YTQSwitchCount));
                }
            }
        }

        /// <summary>
        /// Stored and notified only; it has no StoreAsUser attribute, unlike most settings here.
        /// </summary>
        [Description("The number of image pixel between the border of the registration zone and the border of the registration zoom window.")]
        public int ZoneToBorderDistanceInImagePixel
        {
            get => zoneToBorderDistanceInImagePixel;
            set
            {
                if (value != zoneToBorderDistanceInImagePixel)
                {
                    zoneToBorderDistanceInImagePixel = value;
                    NotifyPropertyChange(nameof(ZoneToBorderDistanceInImagePixel));
                }
            }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Returns at once if already initialized, so the handlers are attached only once.
        /// Otherwise it fetches all seven dependencies with as-casts. If any lookup is missing or
        /// of another type, Initialized stays false, nothing is subscribed, and a later call
        /// fetches all seven again.
        /// </summary>
        public void Initialize()
        {
            if (Initialized)
            {
                return;
            }

            m_WebViewingSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.WebViewingSettings] as IWebViewingSettings;
            m_ScanModeInspectionSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.ScanModeInspectionSettings] as IScanModeInspectionSetting;
            m_ImageAcquisitionSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.ImageAcquisitionSettings] as IImageAcquisitionSettings;
            m_HardwareSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.HardwareConfiguration] as HardwareSettings;
            m_ReferenceImageService = JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.IReferenceImageService] as IReferenceImageService;
            m_RollSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.RollSettings] as IRollSettings;
            m_CylinderSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.TrackedCylinderSettings] as ICylinderSetting;

            // The handlers are attached only after every reference is present, because each
            // handler body can reach other references such as m_WebViewingSettings.
            if (Initialized)
            {
                m_WebViewingSettings.PropertyChanged += OnWebViewingSettingsChanged;
                m_ScanModeInspectionSettings.PropertyChanged += OnScanModeInspectionSettingsChanged;
                m_ImageAcquisitionSettings.PropertyChanged += OnImageAcquisitionSettingsChanged;
                m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
                m_RollSettings.PropertyChanged += OnRollSettingsChanged;
                m_CylinderSettings.PropertyChanged += OnCylinderSettingsChanged;

                // Writes the field directly, so no notification fires, LimitValue and rounding are
                // skipped, and any earlier value is replaced. The int cast truncates the
                // millimetre result: a resolution of 0.1 gives 4.0 mm, which is 40 px, while
                // 0.0635 gives 2.54, which becomes 2 mm and then 31 px.
                m_WebMovementXMax_mm = (int)(40d * m_HardwareSettings.StripeCameraResolutionMM);
            }
        }

        /// <summary>
        /// Re-raises HistoYRegStop for the cylinder length property; every other property name is
        /// ignored.
        /// </summary>
        private void OnCylinderSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ICylinderSetting.RealLengthMM))
            {
                NotifyPropertyChange(nameof(HistoYRegStop));
            }
        }

        /// <summary>
        /// Both listed roll properties re-raise HistoYRegStop; all other names fall through to the
        /// empty default.
        /// </summary>
        private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IRollSettings.PhysicalRepeatHeight_mm):
                case nameof(IRollSettings.EagleViewTrackingOffsetMM):
                    NotifyPropertyChange(nameof(HistoYRegStop));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The resolution is the divisor of WebMovementXMax, so the maximum and both window edges
        /// built from it are refreshed, along with HistoYRegStop.
        /// </summary>
        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HardwareSettings.StripeCameraResolutionMM))
            {
                NotifyPropertyChange(nameof(WebMovementXMax));
                NotifyPropertyChange(nameof(WebMovementXStart));
                NotifyPropertyChange(nameof(WebMovementXStop));

                NotifyPropertyChange(nameof(HistoYRegStop));
            }
        }

        /// <summary>
        /// The zone rectangle reads the repeat height only in its rotated branch, so an unrotated
        /// image needs no refresh.
        /// </summary>
        private void OnImageAcquisitionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IImageAcquisitionSettings.CameraRepeatHeightCorrected_lines))
            {
                if (m_WebViewingSettings.RotateLiveImage)
                {
                    NotifyPropertyChange(nameof(RegistrationZoneInImagePixel));
                }
            }
        }

        /// <summary>
        /// The stripe width is likewise read only by the rotated branch of the zone rectangle. The
        /// correction factor re-raises HistoYRegStop, and other names are ignored.
        /// </summary>
        private void OnScanModeInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IScanModeInspectionSetting.StripeWidthTotalNumberOfUsedPixels):
                    if (m_WebViewingSettings.RotateLiveImage)
                    {
                        NotifyPropertyChange(nameof(RegistrationZoneInImagePixel));
                    }
                    break;

                case nameof(IScanModeInspectionSetting.StripeCamera_StaticStripeCorrectionFactor):
                    NotifyPropertyChange(nameof(HistoYRegStop));
                    break;
            }
        }

        /// <summary>
        /// Toggling rotation switches which branch computes the zone rectangle, so the rectangle is
        /// always re-raised.
        /// </summary>
        private void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IWebViewingSettings.RotateLiveImage))
            {
                NotifyPropertyChange(nameof(RegistrationZoneInImagePixel));
            }
        }

        /// <summary>
        /// Passes this object and a new snapshot to Reflection.AssignFromOther and returns the
        /// snapshot typed as object.
        /// </summary>
        public object Clone()
        {
            RegistrationSettingsClone clone = new RegistrationSettingsClone();
            Reflection.AssignFromOther(this, clone);
            return clone;
        }

        #endregion Public methods

        #region Private classes

        /// <summary>
        /// A snapshot type whose computed values, such as HistogramLeft, HistoYRegStart,
        /// HistoYRegStop, RegistrationZoneInImagePixel and the WebMovementX pixel values, are plain
        /// auto-properties, so they no longer follow the inputs once assigned. It has no service
        /// references and no Initialized or Types members.
        /// </summary>
        private class RegistrationSettingsClone : BaseSettingsClone, IRegistrationZoomToolSettings
        {
            #region Public properties

            public int ZoneToBorderDistanceInImagePixel { get; set; }
            public int WindowSize { get; set; }
            public Rect RegistrationZoneInImagePixel { get; set; }
            public bool CoarseRegistrationEnabled { get; set; }
            public bool DisableXCoarseRegistration { get; set; }
            public bool DisableXSynchronisation { get; set; }
            public bool DisableYCoarseRegistration { get; set; }
            public bool DisableYSynchronisation { get; set; }
            public bool EnableRegistrationFineTuning { get; set; }
            public bool EnableRegistrationFineTuningDownsampling_SSD_SAD { get; set; }
            public bool EnableRegistrationFineTuningNCCWeightedAveraging { get; set; }
            public int HistogramLeft { get; set; }
            public bool HistogramUseSquaresForX { get; set; }
            public bool HistogramUseSquaresForY { get; set; }
            public int HistogramWidth { get; set; }
            public int HistoYLimitBottom_px { get; set; }
            public int HistoYLimitTop_px { get; set; }
            public int HistoYRegStart { get; set; }
            public int HistoYRegStop { get; set; }
            public bool IsHistoYFullHeight { get; set; }
            public int RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD { get; set; }
            public int RegistrationFineTuningSearchRadiusHorizontal { get; set; }

            public int RegistrationFineTuningSearchRadiusVertical { get; set; }

            public int RegistrationFineTuningWindowSizeHeight { get; set; }

            public int RegistrationFineTuningWindowSizeWidth { get; set; }

            public double RegistrationSampleZoneUIHeight_mm { get; set; }

            public double RegistrationSampleZoneUIWidth_mm { get; set; }

            public int RegistrationSampleZoneX { get; set; }

            public int RegistrationSampleZoneY { get; set; }

            public double WebMovementLimit_mm { get; set; }

            public int WebMovementXMax { get; set; }

            public double WebMovementXMax_mm { get; set; }

            public int WebMovementXStart { get; set; }

            public int WebMovementXStop { get; set; }

            public int XTQCapacity { get; set; }

            public double XTQMedianAcceptableTolerance { get; set; }

            public double XTQStartAcceptableTolerance { get; set; }

            public int XTQSwitchCount { get; set; }

            public double YTQMedianAcceptableTolerance { get; set; }

            public double YTQStartAcceptableTolerance { get; set; }

            public int YTQSwitchCount { get; set; }
            /// <summary>
            /// One of the few members still computed in the snapshot, using the same formula as the
            /// outer class.
            /// </summary>
            public Size RegistrationFineTuningWindowSize => new Size(RegistrationFineTuningWindowSizeWidth, RegistrationFineTuningWindowSizeHeight);
            public Size RegistrationFineTuningSearchRadius => new Size(RegistrationFineTuningSearchRadiusHorizontal, RegistrationFineTuningSearchRadiusVertical);

            public bool AutoDetectRegistrationZone { get; set; }

            /// <summary>
            /// Applies the same both-limits-at-least-1 rule as the outer class, but to the
            /// snapshot's own stored limits.
            /// </summary>
            public bool ConsiderHistoYReg => HistoYLimitTop_px >= 1 && HistoYLimitBottom_px >= 1;
            #endregion Public properties
        }

        #endregion Private classes
    }
}
