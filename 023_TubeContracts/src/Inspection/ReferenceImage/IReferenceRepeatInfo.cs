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
        int CameraRepeatY { get; }
        double FineRegistrationPrecision { get; }
        bool HasAutoMatrix { get; }
        bool LabelTopDetected { get; }
        bool LanesDetected { get; }
        void Save(string fileName);
    }

    /// <summary>
    /// Raised when the reference image is taken, discarded or replaced.
    /// </summary>
    public delegate void ReferenceImageChangedEventHandler(bool referenceImagePresent, ulong repeatNumber, double registrationQuality);
}
