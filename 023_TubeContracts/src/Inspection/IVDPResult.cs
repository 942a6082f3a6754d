using System;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// A read of variable data (a barcode or a number) that the validation database checks; the
    /// copy kept per code comes from Clone.
    /// </summary>
    public interface IVDPResult : IViewableInspectionResult, ICloneable
    {
        /// <summary>The kind of read (barcode, number recognition, ...), counted per code.</summary>
        string TypeName { get; }

        /// <summary>The print-quality grade of the read (barcodes), written to the roll's result files.</summary>
        string GradingResult { get; }

        /// <summary>The text describing the defect of the read, written to the roll's result files.</summary>
        string DefectDescription { get; }
    }
}
