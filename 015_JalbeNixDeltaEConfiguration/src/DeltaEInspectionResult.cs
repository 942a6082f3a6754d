/*
 * Holds one delta E zone's measured colour difference and defect code, and reports them through
 * the zone result's data text and defect type.
 */
using JalbeNix.InspectionFeatureLogic.Logic;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace JalbeNix.DeltaE
{
    /// <summary>
    /// The colour difference measured in one delta E zone.
    /// </summary>
    public class DeltaEInspectionResult : FeatureZoneResult, IDeltaEInspectionResult
    {
        public double DeltaE { get; set; }
        public DeltaEDefectType DefectCode { get; set; }

        public override string Data
        {
            // A zone with an error reports no data; otherwise two decimals in invariant culture,
            // so 3.456 reads "3.46".
            get => Error ? null : DeltaE.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // Writes are ignored; the text always follows DeltaE and Error.
            set { }
        }

        protected override bool ZoneFailed => DefectCode != DeltaEDefectType.NoDefects;
        public override InspectionDefectType InspectionDefectType => InspectionDefectType.DeltaEDefect;

        public void Assign(IDeltaEInspectionResult source)
        {
            // The cast selects the overload taking IViewableInspectionResult for the shared
            // fields; without it the call would resolve to this method itself.
            Assign((TubeContracts.Inspection.IViewableInspectionResult)source);
            DeltaE = source.DeltaE;
            DefectCode = source.DefectCode;
        }
    }
}
