using System.Windows;

namespace TubeContracts
{
    /// <summary>
    /// Image correction of a calibrated zone.
    /// </summary>
    public interface ICalibrationCalculator
    {
        Point ToCalibrated(Point unCalibrated);

        Point FromCalibrated(Point calibrated);

        double UncalibratedXToMillimeter(double x);

        double UncalibratedYToMillimeter(double y);
    }
}
