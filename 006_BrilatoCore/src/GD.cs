using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

/// <summary>
/// The global data facade the older files read their values through. It holds no data of its
/// own: each value comes from the registered settings. Only what the built files read.
/// </summary>
public static partial class GD
{
    public static readonly GlobalSettings Settings = new GlobalSettings();

    public partial class GlobalSettings
    {
        public int CameraStripeHeight_lines => ServiceExtensions.Settings<IScanModeInspectionSetting>(SettingsType.ScanModeInspection).CameraStripeHeight_lines;

        public int CameraRepeatHeightCorrected_lines => ServiceExtensions.Settings<IImageAcquisitionSettings>(SettingsType.ImageAcquisition).CameraRepeatHeightCorrected_lines;
    }
}
