using TubeContracts.Structs;

namespace TubeContracts.Inspection.ReferenceImage
{
    public interface IReferenceRepeatNumbers
    {
        /// <summary>
        /// Gets line number of reference image.
        /// </summary>
        long LineNumberOfReferenceImage { get; }

        /// <summary>
        /// Gets repeat number.
        /// </summary>
        int RepeatNumberOfReferenceImage { get; }

        /// <summary>
        /// Gets repeat number since last time the program was reset.
        /// </summary>
        int RepeatNumberOfReferenceImageSinceLastProgramReset { get; }

        /// <summary>
        /// Applies a new repeat number together with its registration data.
        /// </summary>
        void Update(int repeatNumber, sRegistration reg);

        /// <summary>
        /// Clears tracked values back to their starting state.
        /// </summary>
        void Reset();
    }
}
