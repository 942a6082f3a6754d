namespace JalbeNix.ServiceRegistry {
    /// <summary>
    /// Service to control the OCR functionality
    /// </summary>
    public interface ITextInspectionService : IInitializableService, IService {
        /// <summary>
        /// Show the OCR Settings Window
        /// </summary>
        /// <param name="handle">The handle of the owner window</param>
        void ShowSettingsWindow(nint handle);
    }
}
