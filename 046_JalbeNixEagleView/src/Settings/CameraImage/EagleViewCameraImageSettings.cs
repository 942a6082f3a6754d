using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration.EagleView;
using TubeContracts.Pattern;

namespace JalbeNix.EagleView.Settings.CameraImage
{
    /// <summary>
    /// The camera image settings of the traversing (EagleView) camera: its image size, gain, position,
    /// buffer counts and image stabilization. The camera thread, tsMemory (the traversing images) and
    /// the main window read it as IEagleViewCameraImage (SettingsType EagleView, EagleViewCameraImage,
    /// TraversingCamera are one slot). nqSystemSettingTraversingCamera holds one as a section of the old
    /// SystemSettings.xml, and nqSystemSettings.RemoveObsoleteSettings assigns it to the store's object.
    /// The sub-objects are concrete types so that the XML serializer writes them.
    /// </summary>
    [StoreIn(StoreIn.System)]
    public class EagleViewCameraImageSettings : NotifyPropertyChanged, ISettings, IEagleViewCameraImage
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.EagleViewCameraImage };

        // 1280 wide: the camera thread's examples (half width 640, grid margins 640 - 51).
        private int m_ImageWidth = 1280;
        public int ImageWidth { get => m_ImageWidth; set => SetProperty(ref m_ImageWidth, value); }

        private int m_ImageHeight = 1024;
        public int ImageHeight { get => m_ImageHeight; set => SetProperty(ref m_ImageHeight, value); }

        private int m_MasterGainFactor;
        public int MasterGainFactor { get => m_MasterGainFactor; set => SetProperty(ref m_MasterGainFactor, value); }

        private int m_ImagePositionCenterX;
        public int ImagePositionCenterX { get => m_ImagePositionCenterX; set => SetProperty(ref m_ImagePositionCenterX, value); }

        private int m_NumberOfDriverImageBuffers = 4;
        public int NumberOfDriverImageBuffers { get => m_NumberOfDriverImageBuffers; set => SetProperty(ref m_NumberOfDriverImageBuffers, value); }

        // The ring of traversing images in tsMemory the camera thread writes in turn (tsMemory's example: 4).
        private int m_NumberOfTubeScanImageBuffers = 4;
        public int NumberOfTubeScanImageBuffers { get => m_NumberOfTubeScanImageBuffers; set => SetProperty(ref m_NumberOfTubeScanImageBuffers, value); }

        // The camera thread's example: 0.1 mm per pixel.
        private double m_Resolution_mm = 0.1;
        public double Resolution_mm { get => m_Resolution_mm; set => SetProperty(ref m_Resolution_mm, value); }

        public EagleViewStabilizationSettings Stabilization { get; set; } = new EagleViewStabilizationSettings();
        IStabilization IEagleViewCameraImage.Stabilization => Stabilization;
    }

    /// <summary>
    /// Image stabilization of the traversing camera; the defaults follow the camera thread's examples
    /// (grid 101, pattern 200 columns wide and 64 rows high, proportional part 0.5).
    /// </summary>
    public class EagleViewStabilizationSettings : NotifyPropertyChanged, IStabilization
    {
        public int AveragingGridElementWidth { get; set; } = 101;
        public int AveragingGridElementHeight { get; set; } = 101;
        public EagleViewSkipMargin SkipMargin { get; set; } = new EagleViewSkipMargin();
        ISkipMargin IStabilization.SkipMargin => SkipMargin;
        public EagleViewSearchAreaParameters SearchAreaParameters { get; set; } = new EagleViewSearchAreaParameters();
        ISearchAreaParameters IStabilization.SearchAreaParameters => SearchAreaParameters;
        public bool AllowDynamicCalculationOfYRegistrationZone { get; set; }
        public bool DynamicXOffsetCalculationMethodAveragingEnabled { get; set; }
        public bool AveragingOptimizeXPosition { get; set; }
        public double AveragingOptimizeXPositionMaximumAllowedQualityLossPercentage { get; set; } = 10;
        public double AveragingSimilarityThreshold { get; set; } = 0.8;
        public double MinRegistrationQuality { get; set; } = 0.5;

        private int m_FirstDynamicColumn;
        public int FirstDynamicColumn { get => m_FirstDynamicColumn; set => SetProperty(ref m_FirstDynamicColumn, value); }

        private int m_FirstColumn = 540;
        /// <summary>
        /// The first column of the pattern in use: the one found dynamically when that is allowed,
        /// else the fixed one (by default the 200 columns about the middle of a 1280 wide image).
        /// </summary>
        public int FirstColumn
        {
            get => AllowDynamicCalculationOfYRegistrationZone ? FirstDynamicColumn : m_FirstColumn;
            set => SetProperty(ref m_FirstColumn, value);
        }

        public int NumberOfColumns { get; set; } = 200;

        /// <summary>
        /// The pattern's columns, and its rows within the live profile (which begins
        /// SearchWindowHeight rows above it).
        /// </summary>
        [XmlIgnore]
        public Rectangle RegistrationArea => new Rectangle(FirstColumn, SearchWindowHeight, NumberOfColumns, ReferencePatternHeight);

        public int SearchWindowHeight { get; set; } = 32;
        public int ReferencePatternHeight { get; set; } = 64;
        public int PartialLineAverageThreshold { get; set; }
        public bool UseSensor { get; set; }
        public bool UseHardwareSignal { get; set; }
        public double VerticalRegistrationOffsetProportionalPart { get; set; } = 0.5;
        public int NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage { get; set; } = 5;
    }

    /// <summary>Margins (pixels from each image edge) left out of the traversing camera's search.</summary>
    public class EagleViewSkipMargin : ISkipMargin
    {
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
    }

    /// <summary>
    /// The search area left and right of the image's midpoint; by default the middle half of a 1280
    /// wide image.
    /// </summary>
    public class EagleViewSearchAreaParameters : ISearchAreaParameters
    {
        public int LeftFromMidpointPx { get; set; } = 320;
        public int RightFromMidpointPx { get; set; } = 320;
    }
}
