namespace TubeContracts.Inspection;

/// <summary>
/// Zones whose size can be given in mm after calibration.
/// </summary>
public interface ICalibratableZone
{
    bool IsCalibrated { get; }

    /// <summary>
    /// Image correction scales/tilts the image when processed/displayed in the glow manager.
    /// </summary>
    ICalibrationCalculator ImageCorrection { get; }

    /// <summary>
    /// Use the calibrated reference points to calculate the size of this zone in mm.
    /// </summary>
    void SetMillimeterCoordinates();
}
