/*
 * Icon-based registration result for one measurement: offsets in millimetres, quality, OK flags,
 * direction and the examined region.
 */
using System.Drawing;

namespace TubeContracts.Inspection.Features.Measurement
{
    public interface IIconBasedMeasurementResult
    {
        bool InUse { get; set; }
        bool IsVertical { get; set; }
        double RegistrationOffsetInMillimeter { get; set; }
        bool RegistrationOffsetOK { get; set; }
        double RegistrationQuality { get; set; }
        bool RegistrationQualityOK { get; set; }
        Rectangle Roi { get; set; }
        string StringDirection { get; }
        double TotalOffsetInMillimeter { get; set; }
        double UpsamplingOffsetInMillimeter { get; set; }

        /// <summary>
        /// System.Object's ToString already satisfies this member, so it does not force
        /// implementers to override it.
        /// </summary>
        string ToString();
    }
}
