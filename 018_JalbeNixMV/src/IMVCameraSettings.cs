using JalbeNix.ServiceRegistry;

namespace JalbeNix.MV
{
    /// <summary>
    /// Settings of the MV camera type.
    /// </summary>
    public interface IMVCameraSettings : ISettings
    {
        bool RestartCameraAfterSingleRequestFailure { get; set; }
    }
}
