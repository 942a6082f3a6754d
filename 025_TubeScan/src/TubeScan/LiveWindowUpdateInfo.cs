using TubeContracts.Inspection;
using TubeSpeedAlgorithms;

namespace TubeScan
{
    /// <summary>
    /// What the live window shows of one repeat: the registered repeat, its inspection result
    /// with the defect mask, the blob filter that found the blobs and whether the system was
    /// overloaded (then the live window may skip the repeat).
    /// </summary>
    public class LiveWindowUpdateInfo
    {
        public LiveWindowUpdateInfo(IRegisteredRepeat registeredRepeat, IInspectionResult inspectionWithMask, nqBlobFilter blobFilters, bool systemOverloaded)
        {
            RegisteredRepeat = registeredRepeat;
            InspectionWithMask = inspectionWithMask;
            BlobFilters = blobFilters;
            SystemOverloaded = systemOverloaded;
        }

        public IRegisteredRepeat RegisteredRepeat { get; }

        public IInspectionResult InspectionWithMask { get; }

        public nqBlobFilter BlobFilters { get; }

        public bool SystemOverloaded { get; }
    }
}
