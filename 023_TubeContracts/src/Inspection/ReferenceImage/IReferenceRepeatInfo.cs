using System;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Structs;

namespace TubeContracts.Inspection.ReferenceImage
{
    /// <summary>
    /// The reference image of a repeat: the buffers, where it was taken and what was detected in it.
    /// </summary>
    public interface IReferenceRepeatInfo
    {
        bool IsEmpty { get; }
        int RepeatNumber { get; }
        int ColumnsInUse { get; }
        int RowsInUse { get; }
        int RepeatsInReference { get; }
        DateTime Created { get; }
        IExclusiveNativeBuffer CurrentSelection { get; }
        IExclusiveNativeBuffer Master { get; }
        long LineNumberOfReferenceImage { get; }
        sRegistration Registration { get; }
        long ProcessedLines { get; }
        int CameraRepeatY { get; set; }
        double FineRegistrationPrecision { get; }
        bool HasAutoMatrix { get; set; }
        bool LabelTopDetected { get; set; }
        bool LanesDetected { get; set; }

        /// <summary>The automatic matrix detection found the web; the area it searched.</summary>
        bool WebDetected { get; set; }

        System.Drawing.Rectangle AutoMatrixRoi { get; set; }
        void Save(string fileName);
    }

    /// <summary>
    /// Raised when the reference image is taken, discarded or replaced.
    /// </summary>
    public delegate void ReferenceImageChangedEventHandler(bool referenceImagePresent, ulong repeatNumber, double registrationQuality);
}
