using System.Drawing;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Converts between distorted camera pixels and undistorted millimetres.
    /// </summary>
    public interface IDistortionService : IInitializableService
    {
        bool Calibrated { get; }

        void Load();

        double ResolutionInMillimeterPerPixel { get; }

        double Dpi { get; }

        /// <summary>
        /// Bitmap overloads may average pixels and apply rotation by default.
        /// </summary>
        Bitmap Distort(
            Bitmap bmp,
            bool pixelsAveraged = true,
            bool handleRotation = true);

        double Distort(double x);

        Bitmap Undistort(
            Bitmap bmp,
            bool pixelsAveraged = true,
            bool handleRotation = true);

        double Undistort(double x);

        /// <summary>
        /// Inside and Outside give positions measured from opposite reference points, in MM or PX.
        /// </summary>
        double GetAbsolutePositionInsideMM(double posPX);

        double GetAbsolutePositionInsidePX(double posMM);

        double GetAbsolutePositionOutsideMM(double posPX);

        double GetAbsolutePositionOutsidePX(double posMM);

        /// <summary>
        /// The distance in mm between two camera pixels.
        /// </summary>
        double GetDistanceMM(int posPX1, int posPX2);

        Bitmap MultiplyMask(Bitmap zoneMap, IWebLane[] lanes);

        double DeviceMiddlePX { get; }

        double DeviceMiddleMM { get; }

        double CameraMiddleMM { get; }

        double CameraMiddlePX { get; }

        bool LeftToRight { get; }

        bool MeasuredFromFront { get; }

        bool EquallyOriented { get; }

        /// <summary>
        /// Explains why Calibrated is false.
        /// </summary>
        string NotCalibratedReasons { get; }

        /// <summary>
        /// Saves the calibration a raw film was recorded with beside the film, under the film's
        /// file name, so that playback can undistort it.
        /// </summary>
        void SaveFilmCalibrationData(string filmFileName);
    }
}
