using System;
using System.Drawing;
using System.Linq;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using NLog;
using TubeContracts.Configuration;
using TubeContracts.Hardware;

namespace Brilato.Core.Distortion
{
    /// <summary>
    /// Converts between distorted camera pixels and undistorted millimetres. Without calibration
    /// data the camera pixels are taken as undistorted: a pixel is StripeCameraResolutionMM wide,
    /// camera pixel 0 lies at WebOffsetMM from the outside reference point, and the inside
    /// reference point lies opposite it, at the far end of the used stripe width.
    /// </summary>
    public class DistortionService : IDistortionService
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public const string NoCalibrationData = "No distortion calibration data: camera pixels are converted linearly with the stripe camera resolution.";

        public DistortionService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.Distortion;

        /// <summary>
        /// The settings are looked up on every access, so the conversions follow the settings
        /// registered (and loaded) at the time of the call.
        /// </summary>
        public bool Initialized => HardwareSettings != null && ScanModeInspectionSettings != null && OffsetSettings != null;

        public void Initialize()
        {
            Load();
        }

        /// <summary>
        /// There is no calibration data to read, so the service stays uncalibrated.
        /// </summary>
        public void Load()
        {
            log.Info(NotCalibratedReasons);
        }

        public bool Calibrated => false;

        public string NotCalibratedReasons => NoCalibrationData;

        public double ResolutionInMillimeterPerPixel => HardwareSettings.StripeCameraResolutionMM;

        public double Dpi => 25.4 / ResolutionInMillimeterPerPixel;

        /// <summary>
        /// Uncalibrated, the undistorted image is the camera image: a copy is returned, with or
        /// without averaging and rotation.
        /// </summary>
        public Bitmap Distort(Bitmap bmp, bool pixelsAveraged = true, bool handleRotation = true) => new Bitmap(bmp);

        public double Distort(double x) => x;

        public Bitmap Undistort(Bitmap bmp, bool pixelsAveraged = true, bool handleRotation = true) => new Bitmap(bmp);

        public double Undistort(double x) => x;

        public double GetAbsolutePositionOutsideMM(double posPX) => posPX * ResolutionInMillimeterPerPixel + OffsetSettings.WebOffsetMM;

        public double GetAbsolutePositionOutsidePX(double posMM) => (posMM - OffsetSettings.WebOffsetMM) / ResolutionInMillimeterPerPixel;

        /// <summary>
        /// Measured from the inside reference point, so inside and outside positions of one pixel
        /// add up to the distance between the reference points.
        /// </summary>
        public double GetAbsolutePositionInsideMM(double posPX) => ReferenceDistanceMM - GetAbsolutePositionOutsideMM(posPX);

        public double GetAbsolutePositionInsidePX(double posMM) => GetAbsolutePositionOutsidePX(ReferenceDistanceMM - posMM);

        public double GetDistanceMM(int posPX1, int posPX2) => Math.Abs(GetAbsolutePositionOutsideMM(posPX2) - GetAbsolutePositionOutsideMM(posPX1));

        /// <summary>
        /// A copy of the zone map in which every column outside the given lanes (in undistorted
        /// pixels) is black.
        /// </summary>
        public Bitmap MultiplyMask(Bitmap zoneMap, IWebLane[] lanes)
        {
            var masked = new Bitmap(zoneMap);
            using (var g = Graphics.FromImage(masked))
            {
                int x = 0;
                foreach (var lane in lanes.OrderBy(l => l.UndistortedLeftCam))
                {
                    if (lane.UndistortedLeftCam > x)
                        g.FillRectangle(Brushes.Black, x, 0, lane.UndistortedLeftCam - x, masked.Height);
                    x = Math.Max(x, lane.UndistortedRightCam);
                }
                if (x < masked.Width)
                    g.FillRectangle(Brushes.Black, x, 0, masked.Width - x, masked.Height);
            }
            return masked;
        }

        /// <summary>
        /// The middle between the two reference points.
        /// </summary>
        public double DeviceMiddleMM => ReferenceDistanceMM / 2;

        public double DeviceMiddlePX => GetAbsolutePositionOutsidePX(DeviceMiddleMM);

        public double CameraMiddlePX => ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels / 2.0;

        public double CameraMiddleMM => GetAbsolutePositionOutsideMM(CameraMiddlePX);

        /// <summary>
        /// Uncalibrated, the camera pixels run the way the millimetres do.
        /// </summary>
        public bool LeftToRight => true;

        public bool EquallyOriented => true;

        public bool MeasuredFromFront => OffsetSettings is DistortionOffsetSettings settings && settings.MeasureFromFront;

        /// <summary>
        /// Uncalibrated, a film is recorded without a calibration, so there is none to save.
        /// </summary>
        public void SaveFilmCalibrationData(string filmFileName)
        {
            log.Info("{0} has no calibration data saved beside it: {1}", filmFileName, NotCalibratedReasons);
        }

        /// <summary>
        /// The reference points lie at both ends of the used stripe width.
        /// </summary>
        private double ReferenceDistanceMM => ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels * ResolutionInMillimeterPerPixel;

        private static IHardwareSettings HardwareSettings => ServiceExtensions.Settings[SettingsType.Hardware] as IHardwareSettings;

        private static IScanModeInspectionSetting ScanModeInspectionSettings => ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;

        private static IDistortionOffsetSettings OffsetSettings => ServiceExtensions.Settings[SettingsType.DistortionOffset] as IDistortionOffsetSettings;
    }
}
