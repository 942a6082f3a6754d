/*
 * Extends the reference image service with auto-matrix firing and reset and discard calls, and
 * redeclares the histogram arrays with setters.
 */
namespace JalbeNix.ServiceRegistry
{
    public interface IReferenceImageProvider : IReferenceImageService
    {
        void FireAutoMatrixChange(AutoMatrixState newState);
        int[] HistogramRefXData { get; set; }
        int[] HistogramRefYData { get; set; }

        void ResetReferenceRepeat();
        void DiscardReferenceImage();
    }
}
