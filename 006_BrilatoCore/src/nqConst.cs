using System;
using System.Drawing;

namespace Brilato.Core
{
    public static class nqConst
    {
        public const string SpeedFormatter = "0.0";

        /// <summary>
        /// Used to allow simple +1 AcquiredLineID in coarse inspection.
        /// </summary>
        public const int AdditionalSafetyDistanceBetweenAcquiredLinesAndProcessedLines = 25;

        /// <summary>
        /// Used as upper bound test val in SystemModules.prManagement#ComputeAveragedGrayValueOfHistogram
        /// </summary>
        public const int TheoreticalMaxAverageGrid = 51;

        public const byte HistogramColorMask = 255;
        /// <summary>
        /// The fill level, as a fraction of the striped-bitmap ring buffer, at which the emergency
        /// stop applies. 0.80 means 80 %.
        /// </summary>
        public const double EmergencyStopInspectionStripedBitmapRingBufferFillLevel = 0.80;

        /// <summary>
        /// Number of elements the ring buffer measurement result is set to. I.e. the error rate will be calculated
        /// based on this value. The error history also contains this number.
        /// There is only one single configuration without a noticeable influence, but if something's not OK, its
        /// sometimes better if more information's available.
        /// 
        /// This constant can also be used allocating the thumbnail array, but it's important the string buffer per thumbnail is
        /// alloced/resetted accordingly.
        /// </summary>
        public const int MaxNumberOfMeasurementDefectHistoryElements = 6;
        public const int MaxNumberOfReferenceImagesPerRoll = 1000;

        public const int LaneButtonWidth = 44;
        public const int LaneButtonHeight = 44;
        public const int MinLaneWidth = 44;

        /// <summary>
        /// Physical repeat height in [mm] - Formerly "63", replaced due I20 (2018-03-16) with "62".
        /// </summary>
        public const double DefaultPhysicalRepeatHeight_mm = 62.00;

        /// <summary>
        /// Max allowed height of matrix height and of repeat height. This value is used as UI limit.
        /// </summary>
        public const double MaxPhysicalRepeatHeightDefault_mm = 650.00;

        /// <summary>
        /// This is the VS.  Snerg IPC message queue size.
        /// </summary>
        public const int MaxVisualQueueSize = 256;

        /// <summary>
        /// Used in Simulation to inject defects in charge from DragNet;
        /// Known problem: Some tests expect 25 elements and won't pass for a different value
        /// </summary>
        public const int SimulationAverageDefectDist = 25;

        /// <summary>
        /// YPositions of Counter in PictureBox Main Form
        /// </summary>
        public const int YPositionUnderLaneCounters = 54;

        /// <summary>
        /// Also the default screen size used by the lane view scale.
        /// </summary>
        public const int CameraStripeHeightMax = 400;
        public const int UserControlWindowWidth = 1024;
        public const int UserControlWindowHeight = 768;

        /// <summary>
        /// <para>Used for:</para>
        /// <list type="bullet">
        /// <item>UserControl</item>
        /// <item>UserControl pictureBox_ReferenceImage; x2 for readability</item>
        /// </list>
        /// </summary>
        public const int UserControlNumberOfRepeatsToShowIn_pictureBox_ReferenceImage = 2;

        /// <summary>
        /// Icons are spaced at 128 + 15 = 143 px, which matches the Left offsets 0, 143, 271, 399
        /// and 527 below.
        /// </summary>
        public const int MinimizedWindowIconWidth = 128;
        public const int MinimizedWindowIconHeight = 64;
        public const int MinimizedWindowIconDistance = 15;
        public const int MinimizedWindowIconTop = 0;

        /// <summary>
        /// Bounds of the primary monitor.
        /// </summary>
        public static System.Drawing.Rectangle PrimaryMonitorRectangle => System.Windows.Forms.Screen.PrimaryScreen.Bounds;

        /// <summary>
        /// LocationIndex of Strobe window within stack of minimized windows.
        /// </summary>
        public const int MinimizedDefectWindowWPFIconLocation = 0;
        public const int MinimizedDefectWindowWPFIconLeft = 0;

        /// <summary>
        /// LocationIndex of RollMap window within stack of minimized windows.
        /// </summary>
        public const int MinimizedWPFRollMapWindowIconLocation = 1;
        public const int MinimizedWPFRollMapWindowIconLeft = 143;

        /// <summary>
        /// LocationIndex of MeasurementResults window within stack of minimized windows.
        /// </summary>
        public const int MinimizedMeasurementResultWindowIconLocation = 2;
        public const int MinimizedMeasurementResultWindowIconLeft = 271;

        /// <summary>
        /// LocationIndex of Placement Queue window within stack of minimized windows.
        /// </summary>
        public const int MinimizedPlacementQueueWindowIconLocation = 3;
        public const int MinimizedPlacementQueueWindowIconLeft = 399;

        /// <summary>
        /// LocationIndex of DeltaE window within stack of minimized windows.
        /// </summary>
        public const int MinimizedDeltaEIconLocation = 4;
        public const int MinimizedDeltaEIconLeft = 527;
        /// <summary>
        /// The last icons are narrower and sit packed together: 527 + 56 = 583 and 583 + 64 = 647.
        /// </summary>
        public const int MinimizedDeltaEIconWidth = 56;

        public const int MinimizedBarcodeIconLeft = 583;
        public const int MinimizedBarcodeIconWidth = 64;

        public const int MinimizedNumberRecognitionIconLeft = 647;

        /// <summary>
        /// 2018-03-12 Number of Repeats shown for live view; rectangle must be scaled smooth.
        /// </summary>
        public const int MaxNumberOfRepeatsInLiveView = 6;
        public const int MaxLiveViewZoom = 8;

        /// <summary>
        /// 2-15-2018: Changed from 8 to 16 cameras. Required on a 16-cam machine.
        /// </summary>
        public const int MaxNumberOfStripeCameras = 16;

        /// <summary>
        /// When entering smaller values in the standard NumUpdown the smalls get rounded up.
        /// MinLeftPadding is the smallest value the Default gets set to when we enter a value less than MinLeftPadding.
        /// </summary>
        public const int MinLeftPadding = 0;
        /// <summary>
        /// When entering smaller values in the standard NumUpdown the smalls get rounded up.
        /// MinRightPadding is the smallest value the Default gets set to when we enter a value less than MinRightPadding.
        /// </summary>
        public const int MinRightPadding = 3;
        /// <summary>
        /// Default value for both left and right padding changes to this value when changing from fine to coarse
        /// in Pattern Mode this is subtracted to have the measured field exactly fitting into the camera view
        /// </summary>
        public const int DefaultPadding = 60;

        /// <summary>
        /// <para>2018-03-22: Usage e.g. in <see cref="TubeRecorder.Inspection.Strategies.PatternModeLineScanStrategy"/></para>
        /// <summary>
        /// The number of columns at the beginning and end of the inspection zone that should
        /// NOT be setup  as master or worker zones with this camera. The elements in these 
        /// columns will not be graded or defect modules.  This can be set to anything between
        /// 0 and inspectionZoneWidthInPixels-1
        /// </summary>
        public const int NumberOfColumnsToIgnoreOnLeftAndRightSideDuringCoarseInspection = 0;
        /// <summary>
        /// The ignored columns are counted on each side, so fine inspection loses 8 columns in
        /// total.
        /// </summary>
        public const int NumberOfColumnsToIgnoreOnLeftAndRightSideDuringFineInspection = 4;

        /// <summary>
        /// <para>2018-03-22: Usage e.g. @ <see cref="TubeRecorder.Inspection.Strategies.PatternModeLineScanStrategy"/> not implemented yet</para>
        /// <summary>
        /// The number of rows at the top and bottom of the inspection zone that should NOT
        /// be setup  as master or worker zone with this camera. The elements in these 
        /// rows will not be graded or defect modules. This can be set to anything between
        /// 0 and inspectionZoneWidthInPixels-1
        /// </summary>
        public const int NumberOfRowsToIgnoreOnTopAndBottomOfRepeatDuringFineInspection = 3;


        /// <summary>
        /// Timeout in [ms]; A shot trigger that is not acquired within this interval
        ///  is regarded as LOST by the Tube Hardware Service.
        /// The max value uint.MaxValue reserved for simulation machines.
        /// </summary>
        public const uint TriggerTimeout = 429496729;

        /// <summary>
        /// Starting Y-value of Region-of-Interest Zone for Registration Work
        /// 
        /// Use whole visible camera stripe.
        /// </summary>
        public const double RegistrationSampleZoneMinVisibleYPart = 1.0 / 3.0; // formerly: 0.625;

        /// <summary>
        /// Will not be used as "end value", but CAN BE USED for end value computation.
        /// 
        /// Use whole visible camera stripe.
        /// 
        ///    EXAMPLE COORDINATES FOR A COARSE CAMERA LINE WITH... 
        ///       17 LINES FOR MATRIX
        ///       05 LINES REFERENCE MATRIX - 1ST OVERLAP
        ///         04 LINES REFERENCE REPEAT - 2ND OVERLAP
        ///           03 LINES MIDDLE BUFFER REGION
        ///        1234567890123456789012345
        ///        .............OOOO........ RefRep idx=0
        ///        .........OOOO............ RefRep(idx=0)+MidBufR
        ///        .....00XXXXXXXXXXXXXXXXX. BufMatc (CalibrToDevice)
        ///        0....................... RefMatc zero offset 1st overlay
        ///         .                        regSampZone Min=Y0;  MaxExcl = 25
        ///                   regSampZone   Max=Y0;      MaxExcl = 17
        /// .............OOOO........ RefRepeat
        ///        ...........OOOO.......... Ref1+Ref2_Overlap
        /// </summary>
        public const double RegistrationSampleZoneMaxInvisibleYPart = 2.0 / 3.0; // formerly: 0.8125

        /// <summary>
        /// Filter last X of most recently written (passed through inspection) timestamps to
        /// compute the average machine speed.
        /// 
        /// Used to compute emergency camera speed and signal "EC Light" on the UI.
        /// </summary>
        public const int MaxNumberOfTimestampsInLongQueueToComputeAverageMachineSpeed = 16;

        /// <summary>
        /// Filter last X of most recently written (passed through inspection) timestamps to
        /// compute the average machine speed.
        /// 
        ///  ! Used to measure just-auto-distortion-correction-speed !
        /// </summary>
        public const int MaxNumberOfTimestampsInShortQueueToComputeAverageMachineSpeed = 4;

        /// <summary>
        /// Widely used in ImageUI.prMagixGreyHistogram and TubeRecorder.Inspection.Strategies
        /// </summary>
        public const double RGB_to_Grayscale_WeightForRedChannel = 0.299;

        /// <summary>
        /// Widely used in ImageUI.prMagixGreyHistogram and TubeRecorder.Inspection.Strategies
        /// </summary>
        public const double RGB_to_Grayscale_WeightForGreenChannel = 0.587;

        /// <summary>
        /// Widely used in ImageUI.prMagixGreyHistogram and TubeRecorder.Inspection.Strategies
        /// </summary>
        public const double RGB_to_Grayscale_WeightForBlueChannel = 0.114;

        /// <summary>
        /// Used in thread joins only to pause exceptions... why?
        /// </summary>
        public const int DefaultThreadJoinTimeout = 5000;

        // one day
        public const long TimeRewindToleranceTime_ticks = 864000000000L;

        /// <summary>
        /// Fallback monitor sizes used when no other size is configured.
        /// </summary>
        public const int DefaultPrimaryMonitorWidth = 1024;
        public const int DefaultPrimaryMonitorHeight = 768;

        public const int DefaultSecondaryMonitorWidth = 1680;
        public const int DefaultSecondaryMonitorHeight = 1050;

        /// <summary>
        /// These durations use TimeSpan ticks, where 1 tick is 100 ns. Example: 400 ticks is 40 µs.
        /// </summary>
        public static System.TimeSpan FlashDurationIncrement => new System.TimeSpan(FlashDurationIncrementInTicks);

        public static System.TimeSpan MinimumFlashDuration => new System.TimeSpan(MinimumFlashDurationInTicks);
        public static System.TimeSpan MinimumExposureTime => new System.TimeSpan(MinimumExposureTimeInTicks);
        public static System.TimeSpan MaxDurationBefore5M570 => new System.TimeSpan(MaxDurationBefore5M570InTicks);
        public static System.TimeSpan MaxDurationDefaultUV => new System.TimeSpan(MaxDurationDefaultUVInTicks);
        public static System.TimeSpan MaxDurationDefault => new System.TimeSpan(MaxDurationDefaultInTicks);
        public static System.TimeSpan MinDurationDefault => new System.TimeSpan(MinDurationDefaultInTicks);
        public static System.TimeSpan FlashDurationDefault => new System.TimeSpan(FlashDurationDefaultInTicks);
        public static System.TimeSpan FlashDelayDefault => new System.TimeSpan(FlashDelayDefaultInTicks);

        /// <summary>
        /// Blink period of the defect image in the strobe window.
        /// </summary>
        public static readonly System.TimeSpan StrobeWindowDefectImageBlinkingDispatcherTimerInterval = new System.TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: 50);

        public static readonly System.Drawing.Color ExclusionRegionVisualizationColor = System.Drawing.Color.FromArgb(alpha: 128, baseColor: Color.Yellow);

        public const int NumberOfParallelXPartitions = 3;

        public const int NumberOfParallelYPartitions = 3;

        /// <summary>
        /// Mask colours must match exactly, so the alpha stays at 255.
        /// </summary>
        public static readonly System.Drawing.Color BitMaskColorInspectionZoneMask = System.Drawing.Color.FromArgb(alpha: 255, red: 0, green: 0, blue: 0);
        public static readonly System.Drawing.Color BitMaskColorInspectionZoneSecondary = System.Drawing.Color.FromArgb(alpha: 255, red: 0, green: 255, blue: 0);
        public static readonly System.Drawing.Color BitMaskColorInspectionZoneMatrix = System.Drawing.Color.FromArgb(alpha: 255, red: 255, green: 0, blue: 0);

        /// <summary>
        /// <para>The size in pixels the mask for zone processing is padded on each side; deduces system 
        /// maximum grading repeat term.</para>
        /// <para>Very thin repeaters and high amounts of foreign particles on transparent backing lids
        /// may require an excessive 99 pixels.</para>
        /// <para>A radius of 99 px. yields: 200 x 200 morph size.</para>
        /// </summary>
        public const int MaximumZoneProcessingMorphSizeInPixel = 99;

        /// <summary>
        /// These marker names serve as lookup keys, so renaming them breaks any existing
        /// references.
        /// </summary>
        public const string RollMapMarkerName_Position = "Position";
        public const string RollMapMarkerName_TargetPosition = "TargetPosition";
        public const string RollMapMarkerName_SyncPosition = "SyncPosition";
        public const string RollMapMarkerName_SelectedPosition = "SelectedPosition";
        public const string RollMapMarkerName_WastePosition = "WastePosition";

        /// <summary>
        /// These are static and not const or readonly, so they can be reassigned at run time.
        /// </summary>
        public static string KeyName_RollID = "RollID";
        public static string KeyName_OrderID = "OrderID";
        public static string KeyName_ArticleID = "ArticleID";
        public static string KeyName_Lane = "Lane";

        public const string WindowName_RepeatOverflowWindow = "RepeatOverflowWindow";
        
        /// <summary>
        /// Dividing ticks by TicksToMicronsDivider gives µs. Example: a FlashDurationDefault of 450
        /// gives 45 µs.
        /// </summary>
        public const long FlashDurationIncrementInTicks = 64;
        
        public const long MinimumFlashDurationInTicks = 0;
        public const long MinimumExposureTimeInTicks = 400;
        public const long MaxDurationBefore5M570InTicks = 2000;
        public const long MaxDurationDefaultUVInTicks = 2000;
        public const long MaxDurationDefaultInTicks = 1000;
        public const long MinDurationDefaultInTicks = 400;
        public const long FlashDurationDefaultInTicks = 450;
        /// <summary>
        /// A negative delay means the flash fires before the nominal trigger point.
        /// </summary>
        public const long FlashDelayDefaultInTicks = -250;
        public const long TicksToMicronsDivider = 10;

        /// <summary>
        /// These limits are in µs, not ticks. -100 µs equals -1000 ticks.
        /// </summary>
        public const double FlashDelayMinimumInMicrons = -100;
        public const double FlashDelayMaximumInMicrons = 1000;
    }

    /// <summary>
    /// Camera shift and AOI extension values, available only to derived types and this assembly.
    /// </summary>
    public class nqOldConst
    {
        protected internal const int CameraHShift = 8;
        protected internal const int CameraVShift = 6;

        /// <summary>
        /// <para>According to DEV-121 it has become necessary to use an additional row onto a camera
        /// AOI (horizontal hidden camera AOI extension) to match the hardware camera AOI.</para>
        /// </summary>
        protected internal const int HiddenCameraAoiExtensionBottom = 1;
    }
}
