using System;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Enhanced zone inspection settings service.
    /// </summary>
    public interface IEnhancedZoneInspectionService : IInitializableService
    {
        /// <summary>
        /// This event signals that the defect inspection algorithms have been changed and the settings should be saved.
        /// </summary>
        event Action AdvancedDefectInspectionSettingsAccepted;

        /// <summary>
        /// Raised when the enhanced zone type changes.
        /// </summary>
        event Action EnhancedZoneTypeChanged;

        bool IsGrayScaleCamera { get; set; }

        /// <summary>
        /// handle is the native owner window for the settings dialog.
        /// </summary>
        void ShowSettingsWindow(IntPtr handle);

        void FireSettingsChanged();
    }
}
