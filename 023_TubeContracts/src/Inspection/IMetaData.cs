/*
 * Ties a zone and repeat to its own and its partner's icon-based results, with a CompareTo for
 * ordering.
 */
namespace TubeContracts.Inspection.Features.Measurement
{
    public interface IMetaData
    {
        IIconBasedMeasurementResult PartnerResult { get; set; }

        int Repeat { get; set; }

        IIconBasedMeasurementResult Result { get; set; }

        int ZoneID { get; set; }

        int CompareTo(object obj);
    }
}
