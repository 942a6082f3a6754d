/*
 * Placeholder signal whose read-only members return zero or false. Lane mask, event mask, skipped
 * flag and types keep whatever is assigned to them. The reverse states pass one to pin Set calls
 * with percent 0 when driving a pin without a real signal.
 */
using JalbeNix.Signaling.Interface;
using TubeContracts;
using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary
{
    internal class NullSignal : ISignal
    {
        public TubeContracts.Inspection.LaneType LaneMask { get; set; }
        public uint EventMask { get; set; }

        public int ID
        {
            get
            {
                return 0;
            }
        }

        public double SignalPosition
        {
            get
            {
                return 0;
            }
        }

        public int Repeat
        {
            get
            {
                return 0;
            }
        }

        public bool Skipped { get; set; }

        public bool Disabled
        {
            get
            {
                return false;
            }
        }

        public double StopPosition
        {
            get
            {
                return 0;
            }
        }

        public SignalTypes Types { get; set; }

    }
}
