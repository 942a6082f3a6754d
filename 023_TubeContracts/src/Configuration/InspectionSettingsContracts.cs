/*
 * Declares the roll, inspection, image acquisition, colour, light, defect and erosion and dilation
 * settings contracts; every interface extends INotifyPropertyChanged, so holders can follow
 * changes, and settable tuning values often sit beside read-only members.
 * IHRDefectInspectionSetting joins the recipe and the radii into one contract.
 */
using System.ComponentModel;
using TubeContracts.Enums;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// Members as RollSettings implements them.
    /// </summary>
    public interface IRollSettings : INotifyPropertyChanged
    {
        double PhysicalRepeatHeight_mm { get; set; }
        /// <summary>
        /// Read-only pixel counterpart of the settable millimetre height.
        /// </summary>
        int PhysicalRepeatHeight_px { get; }
        double MaxPhysicalRepeatHeight_mm { get; set; }
        int ImagesPerLane { get; set; }
        int MaxDefectStorageEntriesPerRoll { get; }
        int MaxRepeatsPerRoll { get; set; }
        double EagleViewTrackingOffsetMM { get; set; }
        int MaxCameraRepeatHeight_lines { get; }
        /// <summary>
        /// The member name, spelling included, is part of the contract, so implementations must
        /// match it exactly.
        /// </summary>
        int MaximumNumberOfRepeatsOverflowAutoresetSecondes { get; set; }
        /// <summary>
        /// Takes a long count, so repeat counts beyond int range can still be converted.
        /// </summary>
        double RepeatCountToRepeatLength(long repeatCount);
    }

    /// <summary>
    /// Members as InspectionSettings implements them.
    /// </summary>
    public interface IInspectionSettings : INotifyPropertyChanged
    {
        int NumberOfVisibleExtraLinesBeforeAndAfterRepeat { get; }
        /// <summary>
        /// Held as long, the same type FitsInBuffer takes for its line count.
        /// </summary>
        long StripedBitmapRingBufferLines { get; set; }
        CannyImplementation CannyImplementationUsed { get; set; }
        bool Use24V8Erosion { get; set; }
        int RepeatsInReferenceImage { get; set; }
        int CameraIntersectionExclusionRegionRadius { get; set; }
        int LaneIntersectionExclusionRegionRadius { get; set; }
        bool AssertLaneDefectAreaSignalForStartingRepeat { get; set; }
        /// <summary>
        /// Read-only, while RepeatsInReferenceImage itself is settable.
        /// </summary>
        int RepeatsInReferenceImageMinus1 { get; }
        bool UseCoarseInspection { get; set; }
        bool UseFineInspection { get; set; }
        bool EdgeTolerantMode { get; set; }
        int NumberOfParallelFeedsInAlgorithms { get; set; }
        /// <summary>
        /// Read-only; only the horizontal and vertical factors below can be set through this
        /// interface.
        /// </summary>
        bool SubsamplingIsEnabled { get; }
        int SubsamplingHorizontal { get; set; }
        int SubsamplingVertical { get; set; }
        /// <summary>
        /// The three channel weights are read-only; only the switch
        /// EnableRGBtoGrayWeightedAveraging can be set here.
        /// </summary>
        double RGB_to_Grayscale_WeightForRedChannel { get; }
        double RGB_to_Grayscale_WeightForGreenChannel { get; }
        double RGB_to_Grayscale_WeightForBlueChannel { get; }
        bool EnableRGBtoGrayWeightedAveraging { get; set; }
        bool EnableBlurring { get; set; }
        int RecurringDefectsGridSizeWidth { get; set; }
        int RecurringDefectsGridSizeHeight { get; set; }
        /// <summary>
        /// Read-only, while the grid size and the history values around it are settable.
        /// </summary>
        bool RecurringDefectsDetectionEnabled { get; }
        int NumberOfCylinderRepeats { get; set; }
        int RecurringDefectsHistory { get; set; }
        int MinNoRecurringDefectsInHistory { get; set; }
        bool GenerateDebugInspectionFeatureImages { get; set; }
        bool GenerateDebugTeachingImages { get; set; }
        bool GenerateDebugImages { get; set; }
        int NumberOfBlobFilterThreads { get; set; }
        bool FitsInBuffer(long lines);
    }

    /// <summary>
    /// Members as ImageAcquisitionSettings implements them.
    /// </summary>
    public interface IImageAcquisitionSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Every member of this interface is read-only, so acquisition geometry is only read
        /// through it.
        /// </summary>
        int CameraRepeatHeightCorrected_lines { get; }
        int TraversingCamera_CorrectedLabelRepeatHeight_Lines { get; }
        int TraversingCamera_LabelRepeatHeight_Lines { get; }
        int TraversingCamera_NumberOfLabelsOnCylinder { get; }
        int TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses { get; }
        /// <summary>
        /// The maximum distance between images appears in three units: encoder impulses, stripe
        /// camera lines and millimetres.
        /// </summary>
        int TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines { get; }
        double TraversingCamera_MaxDistanceBetweenImages_mm { get; }
        double TraversingCamera_DistanceBetweenImages_mm { get; }
        int TraversingCamera_DistanceBetweenImages_EncoderImpulses { get; }
        int TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines { get; }
        bool TraversingCamera_IsHardwareFullResolutionMode { get; }
        int LiveSnapshotHeight { get; }
    }

    /// <summary>
    /// Members as LRColorInspectionSettings implements them.
    /// </summary>
    public interface IColorInspectionSetting : INotifyPropertyChanged
    {
        double ColorToleranceBlue { get; set; }
        /// <summary>
        /// The gray tolerance is read-only, while the red, green and blue tolerances can be set.
        /// </summary>
        double ColorToleranceGray { get; }
        double ColorToleranceGreen { get; set; }
        double ColorToleranceRed { get; set; }
    }

    /// <summary>
    /// Members as HRLightInspectionSettings implements them.
    /// </summary>
    public interface ILightInspectionSetting : INotifyPropertyChanged
    {
        double LightToleranceBlue { get; set; }
        /// <summary>
        /// As with colour inspection, the gray tolerance is read-only and the other three are
        /// settable.
        /// </summary>
        double LightToleranceGray { get; }
        double LightToleranceGreen { get; set; }
        double LightToleranceRed { get; set; }
    }

    /// <summary>
    /// Members as LRDefectInspectionSettings implements them.
    /// </summary>
    public interface IDefectInspectionSetting : INotifyPropertyChanged
    {
        int DefectsInRadius { get; set; }
        int GridX { get; set; }
        int GridY { get; set; }
        int SearchRadius { get; set; }
    }

    /// <summary>
    /// Members as HRDefectInspectionZoneSettingsBase implements them.
    /// </summary>
    public interface IHRDefectInspectionRecipe : INotifyPropertyChanged
    {
        int MinWidth { get; set; }
        int MinHeight { get; set; }
        int SplashLength { get; set; }
        int SplashLengthX { get; set; }
        int MinDensityInPercent { get; set; }
        /// <summary>
        /// Sets the recipe members to defaults chosen by the given key; which values each key gives
        /// is left to the implementation.
        /// </summary>
        void SetRecipeDefaultValues(string recipeKey);
    }
}

namespace TubeContracts.Configuration.Inspection
{
    /// <summary>
    /// Erosion and dilation radii of the live and the reference image.
    /// </summary>
    public interface IErosionDilationSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Radii come as separate X and Y values for the live and the reference image, eight in
        /// all; IClearLabelInspectionSettings shares this interface, so its radii have the same
        /// shape as those of the fine defect settings.
        /// </summary>
        int LiveImageDilationRadiusX { get; set; }
        int LiveImageDilationRadiusY { get; set; }
        int LiveImageErosionRadiusX { get; set; }
        int LiveImageErosionRadiusY { get; set; }
        int ReferenceImageDilationRadiusX { get; set; }
        int ReferenceImageDilationRadiusY { get; set; }
        int ReferenceImageErosionRadiusX { get; set; }
        int ReferenceImageErosionRadiusY { get; set; }
    }
}

namespace TubeContracts.Configuration
{
    using TubeContracts.Configuration.Inspection;

    /// <summary>
    /// The fine (high resolution) defect inspection: its recipe, the erosion and dilation, and the
    /// filters against noise.
    /// </summary>
    public interface IHRDefectInspectionSetting : IHRDefectInspectionRecipe, IErosionDilationSettings
    {
        /// <summary>
        /// Noise filter values come as loop and neighbourhood pairs for Open and Snow, plus a
        /// coupling switch.
        /// </summary>
        bool CoupledFiltering { get; set; }
        int OpenLoops { get; set; }
        int OpenNeighbourhood { get; set; }
        int SnowLoops { get; set; }
        int SnowNeighbourhood { get; set; }
    }
}
