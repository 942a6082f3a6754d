namespace TubeContracts
{
    /// <summary>
    /// Image correction of a calibrated zone.
    /// </summary>
    public interface ICalibrationCalculator
    {
    }
}
