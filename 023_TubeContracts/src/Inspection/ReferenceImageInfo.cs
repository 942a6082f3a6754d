namespace TubeContracts.Inspection
{
    using TubeContracts.Inspection.Buffers;

    /// <summary>
    /// Provides a small container class that comprises those properties associated with a precision line (a line in the roll from which image data can be taken to provide the best reference image, for use in fine registration).
    /// </summary>
    public struct ReferenceImageInfo
    {
        /// <summary>
        /// The precision of the fine registration.
        /// </summary>
        public double FineRegistrationPrecision;

        /// <summary>
        /// The exclusive native buffer that contains the reference image.
        /// </summary>
        public IExclusiveNativeBuffer ReferenceImage;

        /// <summary>
        /// The line number of the position in the roll that contains the best reference image for use in fine registration, for the repeat represented by the current instance of this struct.
        /// </summary>
        /// <remarks>
        /// The best (sharpest) reference image for fine registration is not necessarily taken from the repeat for which fine registration is performed.
        /// </remarks>
        public long LineNumberOfReferenceImage;

        /// <summary>
        /// The index of the repeat, within the roll, from which the (sharpest) reference image was obtained for fine registration.
        /// </summary>
        public int RepeatNumberOfReferenceImage;

        /// <summary>
        /// The index of the repeat, counted since the last program reset, from which the (sharpest) reference image was obtained for fine registration.
        /// </summary>
        public int RepeatNumberOfReferenceImageSinceLastProgramReset;
    }
}
