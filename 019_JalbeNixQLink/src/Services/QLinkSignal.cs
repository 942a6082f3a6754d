/*
 * Holds one rewinder signal: the repeat it fires at, the lanes it covers as a bit mask, and its
 * combined signal types. It also carries Set and Skipped flags, which the signal service changes
 * when the output reaches the signal or the operator skips it.
 */
using TubeContracts.Enums;
using TubeContracts.Inspection.Signals;

namespace JalbeNix.QLink.Services
{
    internal class QLinkSignal : IQLinkSignal
    {
        public QLinkSignal(int repeatIndex, uint laneMask, SignalTypes signalType)
        {
            Repeat = repeatIndex;
            LaneMask = laneMask;
            SignalType = signalType;
        }

        public int Repeat
        {
            get;
            private set;
        }

        public int Lane
        {
            get;
            internal set;
        } = -1;

        public uint LaneMask
        {
            get;
            internal set;
        } = uint.MaxValue;

        public SignalTypes SignalType
        {
            get;
            internal set;
        }

        public bool Set { get; set; }

        public bool Skipped { get; set; }

        public override string ToString()
        {
            return $"Repeat: {Repeat}, LaneMask: {LaneMask}, SignalType: {SignalType}";
        }
    }
}
