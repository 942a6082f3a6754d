/*
 * Abstract record of one registered repeat, held in public fields. Derived classes supply TopLine,
 * LastLine and Length, which ToString prints alongside the index, the line and the flash-off
 * state.
 */
namespace TubeContracts.Inspection
{
    using TubeContracts.Hardware;
    using TubeContracts.Structs;

    public abstract class RegisteredRepeat
    {
        /// <summary>
        /// Determines which lanes are marked as invalid.
        /// </summary>
        public uint DisabledLanesMask;

        public int RepeatIndex;

        /// <summary>
        /// Number of the first line for inspection of this repeat
        /// </summary>
        public long Line;

        public bool IsProcessible;

        public bool IsViewable;

        public sRegistration RegistrationInfo;

        public bool XRegistered;

        public bool YRegistered;

        public bool FineRegistered;

        public bool FineRegistrationBad;

        public double Precision;

        public long PreviousTopLine;

        public int PreviousRegistrationX;

        public StripeInfo[] StripeInfos;

        /// <summary>
        /// True only when both axes are registered, fine registration is not flagged bad, and the
        /// registration info is not marked MayBeWrong. For example, if X and Y are registered but
        /// FineRegistrationBad is set, the result is false.
        /// </summary>
        public bool GoodRegistration => !FineRegistrationBad && !RegistrationInfo.MayBeWrong && XRegistered && YRegistered;

        /// <summary>
        /// long.MaxValue marks that there is no flash-off line. Assigning any other value, even 0,
        /// makes FlashOff true.
        /// </summary>
        public long FlashOffLine = long.MaxValue;

        public bool FlashOff => FlashOffLine != long.MaxValue;

        public RepeatSettings RepeatSettings { get; set; }

        public abstract long TopLine { get; }

        public abstract long LastLine { get; }

        public abstract int Length { get; }

        public override string ToString()
        {
            return $"Repeat: {RepeatIndex}, Line: {Line}, Length: {Length}, FlashOff: {FlashOff}";
        }
    }
}
