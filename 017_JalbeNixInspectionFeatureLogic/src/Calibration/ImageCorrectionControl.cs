using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using System;
using System.Windows;
using TubeContracts;
using TubeContracts.Configuration;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace JalbeNix.InspectionFeatureLogic.Calibration
{
    /// <summary>
    /// Converts editor coordinates between the calibrated and uncalibrated camera frames and into
    /// millimetres. Only X is corrected for distortion; Y passes through unchanged in every
    /// conversion.
    /// </summary>
    public class ImageCorrectionControl : ICalibrationCalculator
    {

        #region Singleton

        private static ImageCorrectionControl instance;

        public static ImageCorrectionControl Instance
        {
            // Lazy creation is not locked, so concurrent first access can create more than one
            // instance.
            get { return instance ?? (instance = new ImageCorrectionControl()); }
        }
        #endregion Singleton

        public IGlobalInspectionFeatureSettings GlobalSettings
        {
            // Settings and services are looked up on every access rather than cached, so each call
            // sees the currently registered object.
            get { return Settings[SettingsType.InspectionFeatureLogic_GlobalInspectionFeature] as IGlobalInspectionFeatureSettings; }
        }

        public static IDistortionService DistortionService { get { return Services[ServiceType.DistortionService] as IDistortionService; } }


        protected static HardwareSettings HardwareSettings
        {
            get { return Settings[SettingsType.T21_HardwareSettings] as HardwareSettings; }
        }

        /// <returns>rect transformed from the calibrated to the uncalibrated frame. The original value if calibrated images are not used in the editor.</returns>
        public Rect FromCalibrated(Rect calibrated)
        {
            // When the editor shows uncalibrated images, both frames are the same and the input is
            // returned unchanged.
            if (!GlobalSettings.UseCalibratedImagesInEditor)
                return calibrated;

            IDistortionService ds = DistortionService;
            // Left and right edges are mapped separately because the distortion is not uniform
            // along X; width is the difference of the mapped edges, e.g. edges 100 and 200 mapped
            // to 98 and 203 give width 105.
            var distortedLeft = ds.Distort(calibrated.Left);
            var distortedRight = ds.Distort(calibrated.Right);
            return new Rect(distortedLeft, calibrated.Y, distortedRight - distortedLeft, calibrated.Height);
        }

        /// <returns>position transformed from the calibrated to the uncalibrated frame. The original value if calibrated images are not used in the editor.</returns>
        public double FromCalibrated(double calibratedX)
        {
            if (!GlobalSettings.UseCalibratedImagesInEditor)
                return calibratedX;

            return DistortionService.Distort(calibratedX);
        }

        /// <returns>point transformed from the calibrated to the uncalibrated frame. The original value if calibrated images are not used in the editor.</returns>
        public Point FromCalibrated(Point calibrated)
        {
            if (!GlobalSettings.UseCalibratedImagesInEditor)
                return calibrated;

            IDistortionService ds = DistortionService;
            return new Point(ds.Distort(calibrated.X), calibrated.Y);
        }

        /// <returns>The rectangle from the uncalibrated frame of reference to the calibrated frame of reference. The original value if calibrated images are not used in the editor.</returns>
        public Rect ToCalibrated(Rect unCalibrated)
        {
            if (!GlobalSettings.UseCalibratedImagesInEditor)
                return unCalibrated;

            IDistortionService ds = DistortionService;
            // Same edge-wise mapping as FromCalibrated, using Undistort for the opposite
            // direction.
            var distortedLeft = ds.Undistort(unCalibrated.Left);
            var distortedRight = ds.Undistort(unCalibrated.Right);
            return new Rect(distortedLeft, unCalibrated.Y, distortedRight - distortedLeft, unCalibrated.Height);
        }

        /// <returns>The position from the uncalibrated frame of reference to the calibrated frame of reference. The original value if calibrated images are not used in the editor.</returns>
        public double ToCalibrated(double unCalibratedX)
        {
            if (!GlobalSettings.UseCalibratedImagesInEditor)
                return unCalibratedX;

            return DistortionService.Undistort(unCalibratedX);
        }

        /// <returns>The position from the uncalibrated frame of reference to the calibrated frame of reference. The original value if calibrated images are not used in the editor.</returns>
        public Point ToCalibrated(Point unCalibrated)
        {
            if (!GlobalSettings.UseCalibratedImagesInEditor)
                return unCalibrated;

            IDistortionService ds = DistortionService;
            return new Point(ds.Undistort(unCalibrated.X), unCalibrated.Y);
        }

        /// <summary>
        /// Both positions are truncated to int before the distance lookup, so fractional pixels are
        /// dropped, e.g. 10.9 becomes 10.
        /// </summary>
        public Double UncalibratedXDistanceToMillimeter(Double a, Double b) { return DistortionService.GetDistanceMM((int)a, (int)b); }

        public Double UncalibratedXToMillimeter(Double x) { return DistortionService.GetAbsolutePositionInsideMM(x); }

        /// <param name="y">the position in uncalibrated frame of reference</param>
        /// <returns>the absolute position in mm</returns>
        public Double UncalibratedYToMillimeter(Double y) { return y * HardwareSettings.StripeCameraResolutionMM; }
    }
}
