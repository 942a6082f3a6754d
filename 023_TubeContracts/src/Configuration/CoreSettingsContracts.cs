using System.ComponentModel;

// Contracts of the Brilato.Core settings classes (006 SystemSettings, InspectionConfig and root
// settings files): each holds the members its callers read through it.
namespace TubeContracts.Configuration
{
    /// <summary>
    /// Settings of the operator window; SettingsDlgCode is the code that opens the settings dialog
    /// (empty: no code is asked).
    /// </summary>
    public interface IUISettings : INotifyPropertyChanged
    {
        string SettingsDlgCode { get; set; }
        /// <summary>The operator window may be moved (else it fills the primary screen); where it was last.</summary>
        bool MovableMainWindow { get; }
        System.Drawing.Point MainWindowPosition { get; set; }
        /// <summary>The repeat and registration zones may be moved while inspection runs.</summary>
        bool AllowReferenceMoveDuringInspection { get; }
        /// <summary>Colour name of the zoom rectangle.</summary>
        string ZoomRectangleColorName { get; set; }
    }

    public interface ITraversingCameraConfiguration
    {
        double StepperMotorResolution { get; }
        double StepperMotorCorrectionFactor { get; }
        bool SwapXPosition { get; }
        int ReferenceImageWidth { get; }
    }

    public interface IWebViewingUserSettings
    {
        bool RotateLiveImage { get; }
    }

    public interface IRollMapColorsConfiguration
    {
        System.Windows.Media.Color SmallDefectColor { get; set; }
        System.Windows.Media.Color MediumDefectColor { get; set; }
        System.Windows.Media.Color LargeDefectColor { get; set; }
        System.Windows.Media.Color AcceptedDefectColor { get; set; }
    }

    public interface IDefectImageViewControllerConfig { }

    public interface IRollLengthVisualizingSettings { }

    public interface IRegistrationZoomToolSettings : IRegistrationSettings { }

    public interface IPdfComparisonConfiguration { }

    public interface ILaneZoomToolConfiguration : JalbeNix.ServiceRegistry.ISettings { }

    public interface IStringFormattingSettings { }

    public interface IRollMapColorsSettings : INotifyPropertyChanged
    {
        System.Windows.Media.Color SmallDefectColor { get; set; }
        System.Windows.Media.Color MediumDefectColor { get; set; }
        System.Windows.Media.Color LargeDefectColor { get; set; }
        System.Windows.Media.Color AcceptedDefectColor { get; set; }

        void RestoreToDefaults();
    }

    /// <summary>
    /// The roll-map settings of the QLink editor.
    /// </summary>
    public interface IQLinkEditorRollMapSettings { }

    public interface IRollMapBaseSettings { }

    public interface IQLinkRollMapConfiguration { }

    public interface IQLinkEditorConfiguration { }

    public interface IFlashOffDetectionSettings : JalbeNix.ServiceRegistry.ISettings { }

    public interface IDistortionOffsetSettings : System.ComponentModel.INotifyPropertyChanged
    {
        double WebOffsetMM { get; set; }

        bool AllowWebMovement { get; }
    }

    public interface IZoneProcessingAutoMatrixDetectionSystemSettings
    {
        double EquidistanceLaneTolerance { get; }

        bool BoundaryDetectionEnabled { get; }

        /// <summary>Which detections run on a new reference, and which zones they give.</summary>
        bool Enabled { get; }
        bool LabelTopCorrectionEnabled { get; }
        bool LaneDetectionEnabled { get; }
        bool WebDetectionEnabled { get; }
        TubeContracts.Enums.ZoneType ZoneType { get; }
    }

    public interface IZoneProcessingSystemSettings
    {
        bool ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect { get; }
    }

    public interface IDefectQueueSystemSettings { }

    public interface IDefectViewSettings
    {
        /// <summary>1: the live view shows one repeat a second.</summary>
        int NumberOfRepeatsToShowInLiveView { get; }
        bool ShowLiveAverageImage { get; }
        AutoZoomMode AutoZoomMode { get; }
    }

    public interface IDefectQueueSettings : INotifyPropertyChanged
    {
        string RepeatColor { get; }
        string DefectColorOutsideTargetDistance { get; }
        string DefectColorWithinTargetDistance { get; }
        System.Windows.Media.Color RewoundColor { get; }
        System.Windows.Media.Color CameraPositionColor { get; }
        string TargetPositionColor { get; }
        string BackgroundColor { get; }
        string SelectedColor { get; }
        string DirectionArrowColor { get; }
        double VisibleWebRange { get; set; }
        FlowDirections FlowDirection { get; set; }
        int ControlLengthInWebDirection { get; }
        int ControlLengthInLateralDirection { get; }
        int IntervalInMs { get; }
        int LastWindowPosLeft { get; }
        int LastWindowPosTop { get; }
        int CorrectionThresold { get; }
        bool Show { get; }
        bool ShowDefectOnTarget { get; }
        bool ShowNextDefectToBePlaced { get; }
        double VisibleWebRangeBeforeCamera { get; }
        bool ShowRepeatID { get; }
        bool RemoveRewoundDefects { get; }
        bool ShowNotFlashedStripesCount { get; }
        bool InspectionEnabled { get; }
        /// <summary>Number of repeats the defect queue strip can show at most.</summary>
        int MaxRepeats { get; }
    }

    public enum AutoWasteMode
    {
        NoAutoWaste,
        BothDirections,
        Skipping,
        WebSkipping,
        WebManualTrigger,
        Disabled = NoAutoWaste,
        Enabled = BothDirections
    }

    public static class AutoWasteModeExtensions
    {
        /// <summary>The modes that waste the whole web instead of single lanes.</summary>
        public static bool IsWebMode(this AutoWasteMode mode) => mode == AutoWasteMode.WebSkipping || mode == AutoWasteMode.WebManualTrigger;
    }

    public enum WorkflowEditorMode
    {
        None,
        Full,
        OnlyRollEditor,
        // The editor modes the QLink editor settings take from the licence; ReadOnly views a roll.
        QLink,
        QLinkPro,
        Pro,
        ReadOnly
    }

    public static class WorkflowEditorModeExtensions
    {
        /// <summary>
        /// The name of the mode as the editor shows it (window title).
        /// </summary>
        public static string GetGUIName(this WorkflowEditorMode mode)
        {
            switch (mode)
            {
                case WorkflowEditorMode.QLinkPro:
                    return "QLink Pro";
                case WorkflowEditorMode.OnlyRollEditor:
                    return "Roll Editor";
                default:
                    return mode.ToString();
            }
        }
    }

    /// <summary>
    /// The settings of the QLink editor.
    /// </summary>
    public interface IQLinkEditorSettings { }

    public enum ScreenSplitting
    {
        None
    }

    public enum GalleryDisplay
    {
        None
    }

    public enum ForegroundOverlay
    {
        None
    }

    public enum BackgroundOverlay
    {
        None
    }

    public enum AutoZoomMode
    {
        Off
    }

    /// <summary>Which defects the defect queue lists.</summary>
    public enum UsedDefectQueue
    {
        LatestDefects,
        DefectOnTarget
    }

    /// <summary>
    /// LeftToRight is the lowest and BottomToTop the highest value: the settings clamp stored
    /// values into that span and map the old orientation index onto it.
    /// </summary>
    public enum FlowDirections
    {
        LeftToRight,
        TopToBottom,
        RightToLeft,
        BottomToTop
    }
}

namespace TubeContracts.Configuration.EagleView
{
    public interface ISyncLeds
    {
        bool SyncLedOrientationInvert { get; }
        bool SyncLedStripeInvert { get; }
        int SyncLedOffsetAveragingElementCount { get; }
        /// <summary>-1 when the orientation is inverted, else 1 (a sign multiplier).</summary>
        int SyncLedOrientation { get; }
        /// <summary>The gray value above which a sync LED counts as lit.</summary>
        int BrightnessThreshold { get; }
        /// <summary>Raised when SyncLedOffsetAveragingElementCount changed.</summary>
        event System.Action SyncLedOffsetAveragingElementCountChanged;
    }

    /// <summary>Margins (pixels from each image edge) left out of the traversing camera's search.</summary>
    public interface ISkipMargin
    {
        int Left { get; set; }
        int Right { get; set; }
        int Top { get; }
        int Bottom { get; }
    }

    /// <summary>The search area of the registration pattern, left and right of the image's midpoint.</summary>
    public interface ISearchAreaParameters
    {
        int LeftFromMidpointPx { get; set; }
        int RightFromMidpointPx { get; set; }
    }

    /// <summary>
    /// Image stabilization of the traversing camera: the registration pattern (its columns, found
    /// dynamically or fixed), its search, the averaging grid and the quality limits.
    /// </summary>
    public interface IStabilization
    {
        int AveragingGridElementWidth { get; }
        int AveragingGridElementHeight { get; }
        ISkipMargin SkipMargin { get; }
        ISearchAreaParameters SearchAreaParameters { get; }
        bool AllowDynamicCalculationOfYRegistrationZone { get; }
        bool DynamicXOffsetCalculationMethodAveragingEnabled { get; }
        bool AveragingOptimizeXPosition { get; }
        double AveragingOptimizeXPositionMaximumAllowedQualityLossPercentage { get; }
        double AveragingSimilarityThreshold { get; }
        double MinRegistrationQuality { get; }
        /// <summary>The first column of the pattern as found dynamically.</summary>
        int FirstDynamicColumn { get; set; }
        /// <summary>The first column of the pattern in use.</summary>
        int FirstColumn { get; }
        int NumberOfColumns { get; }
        System.Drawing.Rectangle RegistrationArea { get; }
        int SearchWindowHeight { get; }
        int ReferencePatternHeight { get; }
        int PartialLineAverageThreshold { get; }
        bool UseSensor { get; }
        bool UseHardwareSignal { get; }
        double VerticalRegistrationOffsetProportionalPart { get; }
        int NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage { get; }
    }

    /// <summary>
    /// The traversing camera's image: its size, gain, position and buffer counts.
    /// </summary>
    public interface IEagleViewCameraImage
    {
        int ImageWidth { get; }
        int ImageHeight { get; }
        int MasterGainFactor { get; set; }
        int ImagePositionCenterX { get; set; }
        int NumberOfDriverImageBuffers { get; set; }
        int NumberOfTubeScanImageBuffers { get; set; }
        /// <summary>Millimetres per traversing camera pixel.</summary>
        double Resolution_mm { get; }
        IStabilization Stabilization { get; }
    }
}
