using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

/// <summary>
/// The global data facade the older files read their values through. It holds no data of its
/// own: each value comes from the registered settings. Only what the built files read.
/// </summary>
public static partial class GD
{
    public static readonly GlobalSettings Settings = new GlobalSettings();

    /// <summary>The registered services.</summary>
    public static ServiceCollection Services => ServiceExtensions.Services;

    /// <summary>The application events (the built SystemProvider).</summary>
    public static Brilato.Core.SystemProvider SystemProvider => Brilato.Core.SystemProvider.Instance;

    /// <summary>The production data of the loaded job; null until a job is loaded.</summary>
    public static Brilato.Core.tsProductionData Production => Brilato.Core.tsProductionData.Instance;

    public partial class GlobalSettings
    {
        /// <summary>The registered settings of that type.</summary>
        public ISettings this[SettingsType type] => ServiceExtensions.Settings[type];

        public int CameraStripeHeight_lines => ServiceExtensions.Settings<IScanModeInspectionSetting>(SettingsType.ScanModeInspection).CameraStripeHeight_lines;

        public int CameraRepeatHeightCorrected_lines => ServiceExtensions.Settings<IImageAcquisitionSettings>(SettingsType.ImageAcquisition).CameraRepeatHeightCorrected_lines;
    }
}
