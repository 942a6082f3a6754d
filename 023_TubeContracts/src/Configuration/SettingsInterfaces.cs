/*
 * Contracts through which callers read, and for a few members write, the roll counter, roll map,
 * rewinder, user I/O, environment and roll management settings. Most of them derive directly from
 * INotifyPropertyChanged so that views can follow changes. The user I/O and environment contracts
 * derive from the registry's ISettings instead. A member without a setter can only be read through
 * these interfaces, whatever the implementing class allows.
 */
using System.Collections.Generic;
using System.ComponentModel;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;

namespace TubeContracts.Configuration
{
    // Settings interfaces with the members their callers read, as the settings classes implement them.

    public interface IRollCounterSettings : INotifyPropertyChanged
    {
        bool ShowImages { get; set; }
        bool ShowLength { get; set; }
        bool CountGood { get; set; }
        bool CountNotInspectedAsDefect { get; set; }
        /// <summary>
        /// Unlike the counting flags above, these two are read-only here. Callers of this contract
        /// cannot switch whether delta E or barcode results count as defects.
        /// </summary>
        bool CountDeltaEAsDefect { get; }
        bool CountBarcodeAsDefect { get; }
        bool GoodCountStopEnabled { get; set; }
        bool TotalRepeatCountStopEnabled { get; set; }
        int TotalRepeatCountStop { get; set; }
    }

    public interface IRollMapSettings : INotifyPropertyChanged
    {
        string RollmapDirection { get; }
        bool IconizeOnInspectionOff { get; }
        bool AutoFullScaleEnabledOnStartUp { get; }
        int AutoFullScaleMaximumNumberOfDefects { get; }
        double UserPreferredRepeatWidthInScreenPixel { get; }

        /// <summary>
        /// Below zero, production tickets left over from a crash are deleted instead of finished.
        /// </summary>
        int FlushIntervalSeconds { get; }
        bool UseDynamicRollMap { get; set; }
        bool ShowCameraErrors { get; }
        bool ShowFeaturesOnDefectLanes { get; }
        bool MirrorLaneNumbers { get; }
        /// <summary>
        /// Nullable, so every caller has to handle null as well as true and false.
        /// </summary>
        bool? Metric { get; }
        bool HideWebDisplacementIndicator { get; }
        string LaneArrangement { get; }
        int LargeSizeAbsoluteMM2 { get; }
        int LargeSizeFactor { get; }
        int MediumSizeAbsoluteMM2 { get; }
        int MediumSizeFactor { get; }
        int MinimumUpdateIntervalInMilliseconds { get; }
        int MinimumVisualDefectSize { get; }
        bool UseRelativeDefectSizeClassification { get; }
        bool ShowBookmarkInfo { get; }
        bool AsyncRollmapWriting { get; }
    }

    public interface IQLinkRewinderSettings : INotifyPropertyChanged
    {
        List<IRollTicketSourceInfo> SourceInfos { get; }
        /// <summary>
        /// The waste offset appears three times: without a unit suffix, in lines and in repeats.
        /// Each caller reads the property in the unit it needs.
        /// </summary>
        long WorkflowDefectOffset { get; }
        long WorkflowToWasteOffset { get; }
        long WorkflowToWasteOffset_lines { get; }
        int WorkflowToWasteOffset_Repeats { get; }
        bool WasteRewinderEnabled { get; }
        bool StopForNotInspected { get; }
        long SynchronizationOffset { get; }
        /// <summary>
        /// Window bounds are WPF Rect values, so this contract depends on the WPF base types as
        /// well as on the settings types.
        /// </summary>
        System.Windows.Rect DefectImageWindowBounds { get; }
        bool SteadyWasteSignal { get; }
        bool CreateAutoWasteSignals { get; }
        double AdditionalSignalEnqueuingOffset { get; }
        bool LoadRollInverted { get; }
        int RetroSpectRatio { get; }
        bool ShowWastePosition { get; }
        System.Windows.Rect QLinkRewinderWindowBounds { get; }
        bool HighlightNotLoadedLanes { get; }
        bool DisableNotLoadedLanes { get; }
    }

    public interface IUserIOSettings : JalbeNix.ServiceRegistry.ISettings
    {
        /// <summary>
        /// Unlike the roll map's nullable, read-only Metric, this one is a plain settable bool.
        /// SystemOfMeasurement beside it is read-only.
        /// </summary>
        bool Metric { get; set; }
        SystemOfMeasurement SystemOfMeasurement { get; }
        Language CurrentLanguage { get; set; }
    }

    public interface IEnvironmentSettings : JalbeNix.ServiceRegistry.ISettings
    {
        string ShutDownCommandString { get; set; }

        /// <summary>
        /// Time of the last save; the storage service sets it on each save.
        /// </summary>
        long SaveTicks { get; set; }
    }

    /// <summary>
    /// Combines change notification with the IViewModelBase contract, so an implementation has to
    /// meet both.
    /// </summary>
    public interface IRollManagementSettings : INotifyPropertyChanged, TubeContracts.MVVM.IViewModelBase
    {
        QLinkOperationMode Mode { get; }
        bool GroupingEnabled { get; }
        bool FilterEnabled { get; }
        bool CanSeal { get; }
        bool AdvancedLaneProcessing { get; }
        bool ShowContextMenu { get; }
        bool AllowLoadingWasteLanes { get; }
    }
}
