/*
 * A value type that pairs a native snapshot buffer with four integer position values.
 */
using Native;

namespace TubeScan
{
    public struct ViewSnapshot
    {
        public ExclusiveNativeBuffer Snapshot;
        public int RegX;
        public int Top;
        public int Height;
        public int DefectTop;
    }
}
