/*
 * Exposes the camera status feature as a registered service. The constructor registers it, and
 * Initialize looks up the frame grabber service and the camera status settings, setting
 * Initialized only when both are found. InitializeWindow must run before ToggleCameraStatusWindow
 * or ResetErrors do anything, because both skip a null window.
 */
using JalbeNix.Vision.Contracts;
using JalbeNix.CameraStatus.UI;
using JalbeNix.Vision.Enums;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.CameraStatus
{
    public class CameraStatusService : ICameraStatusService
    {
        public bool Initialized { get; private set; }

        public ServiceType ServiceType => ServiceType.StatusService;

        /// <summary>
        /// Read straight from the frame grabber service, so this throws until Initialize has found
        /// that service.
        /// </summary>
        public CameraStatusErrorLevel ErrorLevel => m_cameraService.ErrorLevel;

        private IDeviceLoader m_cameraService;
        private ICameraStatusSettings m_cameraStatusSettings;

        private CameraStatusWindow m_cameraStatusWindow;

        public CameraStatusService()
        {
            this.Register();
        }

        public void Initialize()
        {
            m_cameraService = ServiceExtensions.Services[ServiceType.FrameGrabberService] as IDeviceLoader;
            m_cameraStatusSettings = ServiceExtensions.Settings[SettingsType.CameraStatus] as ICameraStatusSettings;

            if (m_cameraService != null && m_cameraStatusSettings != null)
            {
                Initialized = true;
            }
        }

        public void ToggleCameraStatusWindow()
        {
            // A null window means InitializeWindow has not run, so the toggle does nothing.
            if (m_cameraStatusWindow == null)
                return;

            if(m_cameraStatusWindow.IsVisible)
            {
                m_cameraStatusWindow.Hide();
            }
            else
            {
                m_cameraStatusWindow.Show();
            }
        }

        public void InitializeWindow()
        {
            m_cameraStatusWindow = new CameraStatusWindow();
        }

        public void ResetErrors()
        {
            m_cameraStatusWindow?.ResetErrors();
        }
    }
}
