/*
 * Abstract per-repeat record that keeps lanes, line positions, registration results and settings
 * in public mutable fields. Subclasses supply TopLine, LastLine and Length. GoodRegistration and
 * FlashOff are computed from the fields on each read, and ToString prints the index, line, length
 * and flash state.
 */
namespace JalbeNix.ServiceRegistry
{
    using TubeContracts.Hardware;
    using TubeContracts.Inspection;
    using TubeContracts.Structs;

    public abstract class RegisteredRepeat
    {
        public ILane[] Lanes;

        public uint DisabledLanesMask;

        public int RepeatIndex;

        public long Line, SignalLine, CameraSignalLineBeforeInspection;

        /// <summary>
        /// long.MaxValue means no flash-off line is set; FlashOff turns true once any other value
        /// is assigned.
        /// </summary>
        public long FlashOffLine = long.MaxValue;

        public bool IsProcessible;

        public bool IsViewable;

        public sRegistration RegistrationInfo;

        /// <summary>
        /// True only when fine registration is not flagged bad, the registration info does not mark
        /// itself as possibly wrong, and both X and Y registered. FineRegistered is not consulted.
        /// For example, X and Y registered with FineRegistrationBad set gives false.
        /// </summary>
        public bool GoodRegistration
        {
            get
            {
                return !this.FineRegistrationBad &&
                       !this.RegistrationInfo.MayBeWrong &&
                       this.XRegistered &&
                       this.YRegistered;
            }
        }

        public bool XRegistered;

        public bool YRegistered;

        public bool FineRegistered;

        public bool FineRegistrationBad;

        public double Precision;

        public bool FlashOff
        {
            get { return this.FlashOffLine != long.MaxValue; }
        }

        public long PreviousTopLine;

        public sRegistration PreviousRegistration;

        public int PreviousRegistrationX;

        /// <summary>
        /// StripeInfos may contain more entries than there are lanes. Order is defined by the aggregators.
        /// </summary>
        public StripeInfo[] StripeInfos;

        public abstract long TopLine { get; }

        public abstract long LastLine { get; }

        public abstract int Length { get; }

        public IRepeatSettings RepeatSettings { get; set; }

        /// <summary>
        /// Length is abstract, so the printed length comes from the subclass.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Repeat: {0}, Line: {1}, Length: {2}, FlashOff: {3}",
                this.RepeatIndex,
                this.Line,
                this.Length,
                this.FlashOff);
        }
    }
}
