namespace JalbeNix.ServiceRegistry
{
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Property changes are raised through INotifyPropertyChanged; Types lists the SettingsType
    /// slots this object fills.
    /// </summary>
    public interface ISettings : INotifyPropertyChanged 
    {
        IEnumerable<SettingsType> Types { get; }
    }

    /// <summary>
    /// Starts at 1, so default(SettingsType) is zero and matches no member. Values come from
    /// declaration order: insert new members only at the end, or every later value shifts.
    /// </summary>
    public enum SettingsType
    {
        AutoMatrixDetection = 1,
        AutoMatrixMagicWandTool,
        AutoWaste,
        Averaging,
        Barcode,
        BarcodeZones,
        Camera,
        CameraBufferOverloadHandler,
        CameraDevice,
        CameraImageLayout,
        CameraStatus,
        CCLWorkflow,
        ClearLabelInspection,
        Cylinders,
        DefectCategoryFilter,
        DefectFile,
        QLinkDefectImageView,
        DefectQueue,
        DefectViewEnhancement,
        DeltaE,
        DeltaEZones,
        DifferenceMarker,
        DistanceMonitoring,
        DistortionOffset,
        EagleViewCameraImage,
        EagleViewIllumination,
        EagleViewStepperMotor,
        EagleViewSyncLeds,
        EagleViewUserInterface,
        EagleViewViewWindow,
        Environment,
        Extension,
        FastCut,
        FlashOffDetection,
        GlobalInspectionFeature,
        Hardware,
        Hotfolder,
        HRColorInspection,
        HRDefectInspection,
        HRDefectInspectionMatrix,
        HRDefectInspectionSecondary,
        HRDefectInspectionClearLabel,
        HRLightInspection,
        IDSCamera,
        ImageAcquisition,
        Inspection,
        IOControl,
        LaneDivider,
        LaneZoomTool,
        Lightning,
        LRColorInspection,
        LRDefectInspection,
        LRLightInspection,
        MaskSeparationsAndLayers,
        Measurement,
        MVCameraSettings,
        NumberRecognition,
        NumberRecognitionZones,
        PdfComparison,
        PDFConfirmation,
        PdfReport,
        PerformanceMonitoring,
        Placement,
        QLink,
        QLinkArchiver,
        QLinkEditor,
        QLinkEditorRollMap,
        QLinkRewinder,
        Registration,
        Roll,
        RollCounter,
        RollLengthVisualizing,
        RollManagement,
        RollMap,
        RollMapColors,
        ScanModeInspection,
        SharpenVisual,
        SignalQueue,
        Simulation,
        SnapshotRecording,
        SpeedLogger,
        StripeCamera,
        StrobeIllumination,
        TextInspection,
        TextureInspection,
        TraversingCameraCalibrationPositions,
        UI,
        UserIO,
        Validation,
        ValidationArticle,
        ValidationSeparationsAndLayers,
        WebViewing,
        ZoneProcessing,
        /// <summary>
        /// Members from here on are out of alphabetical order; keep appending at the end rather
        /// than re-sorting.
        /// </summary>
        EdgeDetection,
        DefectView,
        Zone,
        BrakingCurve,
        DigitalIO
    }
}
