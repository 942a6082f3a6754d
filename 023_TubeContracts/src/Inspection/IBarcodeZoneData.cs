using System.Xml.Serialization;

using System.ComponentModel;
using TubeContracts.Enums;
using System.Windows;

namespace TubeContracts.Inspection.Features.Barcode
{
    /// <summary>
    /// Barcode settings of a zone; the MM members are read-only views of the stored values.
    /// </summary>
    public interface IBarcodeZoneData : IVariableDataZoneData, INotifyPropertyChanged
    {
        /// <summary>
        /// A value defining the size of an aperture (edge length of a cell in mm)
        /// </summary>
        double ApertureSize { get; set; }

        /// <summary>
        /// connection to the ApertureSize for limitation purposes
        /// </summary>
        double ApertureSizeMM { get; }
        
        /// <summary>
        /// BarcodeSize is the stored value, and BarcodeSizeMM is the millimetre view that exists
        /// only for reading.
        /// </summary>
        Size BarcodeSize { get; set; }
        Size BarcodeSizeMM { get; }

        /// <summary>
        /// this value is left empty, if the "un-default" value of the type has been used
        /// </summary>
        string BarcodeType { get; set; }

        /// <summary>
        /// The edge length (in mm) of the cell of a gridstructured barcode.
        /// </summary>
        double CellSize { get; set; }
        /// <summary>
        /// CellSizeMM is the read-only millimetre view of CellSize.
        /// </summary>
        double CellSizeMM { get; }

        bool CheckQuietZone { get; set; }

        string DetectedData { get; set; }
        string DetectedGrading { get; set; }

        /// <summary>
        /// Check if the given barcode is equal to the default values.
        /// In that case, this value is true and should be replaced 
        /// by SignalInstances default BCInspZoneSettings.
        /// </summary>
        bool EqualsDefault { get; set; }

        /// <summary>
        /// Sets the lowest grade a barcode may have and still pass.
        /// </summary>
        BarcodeGradingAcceptanceLevel GradingAcceptanceLevel { get; set; }

        /// <summary>
        /// The amount of fields the barcode uses. 
        /// Excluding the aperture.
        /// </summary>
        Size GridSize { get; set; }

        bool Is1DBarcode { get; set; }

        bool IsGradingEnabled { get; set; }

        /// <summary>
        /// The overall barcode grading result.  
        /// </summary>
        BarcodeGradingAcceptanceLevel OverallGrade { get; }

        /// <summary>
        /// The overall barcode grading result, as a string.
        /// </summary>
        string OverallGradeString { get; }

        /// <summary>
        /// Takes an object rather than the interface, so an implementation has to check the runtime
        /// type of src.
        /// </summary>
        void Assign(object src);

        /// <summary>
        /// Recomputes EqualsDefault from the current settings.
        /// </summary>
        void CheckIsDefault();

        /// <summary>
        /// This overload uses the typed interface and sits beside object.Equals.
        /// </summary>
        bool Equals(IBarcodeZoneData other);
    }
}
