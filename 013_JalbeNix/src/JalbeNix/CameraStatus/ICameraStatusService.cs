using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Enums;

namespace JalbeNix.CameraStatus
{
    /// <summary>
    /// The camera status window and the worst camera error level seen.
    /// </summary>
    public interface ICameraStatusService : IInitializableService
    {
        CameraStatusErrorLevel ErrorLevel { get; }
        void InitializeWindow();
        void ToggleCameraStatusWindow();
        void ResetErrors();
    }
}
