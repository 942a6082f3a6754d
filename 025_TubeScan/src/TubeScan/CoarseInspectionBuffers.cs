using Brilato.Core;
using CoarseInspection;
using JalbeNix.AuxiliaryInspection;
using Native;

namespace TubeScan
{
    /// <summary>
    /// The coarse inspection's buffers: the live buffers and the current min/max references of
    /// tsMemory, the inspection zones the repeat inspection holds (both replaced on a new reference).
    /// </summary>
    internal class CoarseInspectionBuffers : ICoarseInspectionBuffers
    {
        private readonly RepeatInspection m_RepeatInspection;

        public CoarseInspectionBuffers(RepeatInspection repeatInspection)
        {
            m_RepeatInspection = repeatInspection;
        }

        public ExclusiveNativeBufferGrRGBTuple LiveSums => tsMemory.Instance.mMinLiveGrRGB;
        public ExclusiveNativeBufferGrRGBTuple LiveAverage => tsMemory.Instance.mAvgLiveGrRGB;
        public ExclusiveNativeBufferGrRGBTuple MinReference => tsMemory.Instance.MinRefGrRGB;
        public ExclusiveNativeBufferGrRGBTuple MaxReference => tsMemory.Instance.MaxRefGrRGB;
        public InspectionZonesInfo ZoneInfo => m_RepeatInspection.ZoneInfo;
    }
}
