/*
 * Value struct grouping a reference image buffer with its registration precision and its line and
 * repeat numbers. Copying the struct copies the buffer reference, not the buffer.
 */
namespace JalbeNix.ServiceRegistry
{
    using TubeContracts.Inspection.Buffers;

    public struct ReferenceImageInfo
    {
        public double FineRegistrationPrecision;

        public IExclusiveNativeBuffer ReferenceImage;

        public long LineNumberOfReferenceImage;

        public int RepeatNumberOfReferenceImage;

        public int RepeatNumberOfReferenceImageSinceLastProgramReset;
    }
}
