using System.Drawing;

using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// Interface containing all data of a barcode inspection result.
    /// </summary>
    public interface IBarcodeInspectionResult : IInspectionResult
    {
        /// <summary>
        /// The decoded payload of the barcode.
        /// </summary>
        string Data { get; set; }

        /// <summary>
        /// Hides the base DefectCode with a barcode-specific type, so what a caller reads depends
        /// on whether it holds this interface or IInspectionResult.
        /// </summary>
        new BarcodeDetectionErrorId DefectCode { get; set; }

        string GradingResult { get; set; }

        /// <summary>
        /// Copies every field from source, so a result can be reused without allocating a new one.
        /// </summary>
        void Assign(IBarcodeInspectionResult source);

        /// <summary>
        /// contains the information about the position/angle of the detected barcodes.
        /// In a single result, it contains all the top left corners of a detected group.
        /// In group results, it contains only the first detected barcodes information.
        /// </summary>
        double Angle { get; set; }

        /// <summary>
        /// These stay unset when Is1DBarcode is true, as the flag's own comment says.
        /// </summary>
        double BarcodeWidth { get; set; }
        double BarcodeHeight { get; set; }

        /// <summary>
        /// The width of an aperture (edge length of a cell in mm)
        /// </summary>
        double CellSize { get; set; }

        /// <summary>
        /// The size of the unused border around the barcode
        /// </summary>
        double ApertureSize { get; set; }

        /// <summary>
        /// The cell count of the barcode without its aperture. Horizontal direction
        /// </summary>
        double GridSizeX { get; set; }

        /// <summary>
        /// The cell count of the barcode without its aperture. Vertical direction
        /// </summary>
        double GridSizeY { get; set; }

        /// <summary>
        /// The rectangle from which the barcode information has been gathered
        /// </summary>
        Rectangle InspectedRect { get; set; }

        /// <summary>
        /// Set this value to mark this result as a 1D barcode result.
        /// Some data is not available (e.g. angle, grading, cell-size).
        /// </summary>
        bool Is1DBarcode { get; set; }
    }
}
