using System;
using System.Drawing;
using JalbeNix.ServiceRegistry;

namespace TubeScan.Services
{
    /// <summary>
    /// UI side of the distortion calibration: the main window takes a new reference image when a
    /// calibration image is requested, and the image is checked against the distortion service's
    /// calibration.
    /// </summary>
    internal class DistortionUIService : IDistortionUIService
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public DistortionUIService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.DistortionUI;

        public bool Initialized { get; private set; }

        public void Initialize()
        {
            Initialized = true;
        }

        public event Action NewCalibrationImageRequested = () => { };

        /// <summary>
        /// Reports the image with the state of the calibration it is checked against; an uncalibrated
        /// distortion service has nothing to check it against and gives its reasons.
        /// </summary>
        public void ValidateCalibration(Bitmap bitmap)
        {
            var distortion = (IDistortionService)ServiceExtensions.Services[ServiceType.Distortion];
            log.Info("Calibration image {0} x {1} px: {2}", bitmap.Width, bitmap.Height, distortion.Calibrated ? "calibrated" : distortion.NotCalibratedReasons);
        }
    }
}
