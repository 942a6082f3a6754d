/*
 * Contract for the reference image used in inspection. It takes, loads and refreshes the image and
 * exposes it as an exclusive native buffer with its registration. It raises events when the image
 * or its presence changes and runs auto-matrix detection, whose progress is reported as an
 * AutoMatrixState.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using TubeContracts;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.Structs;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Progress of auto-matrix detection as reported through AutoMatrixChanged.
    /// </summary>
    public enum AutoMatrixState
    {

        RunningAutomatrix = 0,
        /// <summary>
        /// RunningLabelTop is 1 and Done is 2 by implicit numbering.
        /// </summary>
        RunningLabelTop,
        /// <summary>
        /// None is 3, so default(AutoMatrixState) is RunningAutomatrix, not None.
        /// </summary>
        Done,

        /// <summary>
        /// No detection has run (idle).
        /// </summary>
        None,

        // Other names callers use.
        Started = RunningAutomatrix,
        /// <summary>
        /// Started, Running, Completed and Ready are aliases; for a shared value, which name
        /// Enum.ToString returns is not defined.
        /// </summary>
        Running = RunningAutomatrix,
        Completed = Done,
        Ready = Done
    }

    public interface IReferenceImageService : INotifyPropertyChanged
    {

        /// <summary>
        /// Raised separately from ReferenceImageChanged, so presence and content changes can be
        /// observed independently.
        /// </summary>
        event Action ReferenceImagePresentChanged;

        event ReferenceImageChangedEventHandler ReferenceImageChanged;
        event Action ReferenceImageRequested;

        /// <summary>
        /// This flag is settable, unlike ReferenceImagePresent, which is read-only.
        /// </summary>
        bool TakeNewReference { get; set; }
        bool ReferenceImagePresent { get; }

        int CameraRepeatY { get; set; }
        bool NeedsSecondGrab { get; set; }

        /// <summary>
        /// Read-only here; IReferenceImageProvider redeclares both arrays with setters.
        /// </summary>
        int[] HistogramRefXData { get; }
        int[] HistogramRefYData { get; }

        IReferenceRepeatInfo ReferenceImageInfo { get; }

        double FineRegistrationPrecision { get; }

        bool VeryFirstReferenceImageHasBeenTaken { get; set; }


        /// <summary>
        /// Typed as an exclusive native buffer, unlike the Bitmap-based image members of other
        /// services.
        /// </summary>
        IExclusiveNativeBuffer ReferenceImage { get; }

        sRegistration ReferenceRegistrationXY { get; }

        (IExclusiveNativeBuffer exclusiveBuffer, Rectangle exclusiveRoI) GetReferenceImageWithRect();

        void RefreshReferenceImage();

        /// <summary>
        /// Returns success as bool and takes the repeat settings, registration, precision, total
        /// repeat counter and a snapshot buffer.
        /// </summary>
        bool TakeNewReferenceImage(IRepeatSettings repeatSettings, sRegistration reg, double precision, int repeatCounterTotal, IExclusiveNativeSnapshotBuffer exclusiveNativeSnapshotBuffer);

        /// <summary>
        /// Loads from a file name and returns success as bool.
        /// </summary>
        bool LoadReferenceImage(string fileName);

        event Action<AutoMatrixState> AutoMatrixChanged;

        /// <summary>
        /// notify defaults to true when omitted.
        /// </summary>
        void RunAutoMatrix(IReferenceRepeatInfo info, Rectangle roi, bool lane, bool matrix, bool notify = true);

    }
}
