using JalbeNix.AuxiliaryInspection;
using Native;

namespace Brilato.Core
{
    /// <summary>
    /// The live compare of the coarse inspection: the live grid-cell sums against the reference's
    /// min/max band, inside the inspection zones of <see cref="InspectionZonesInfo"/>. nqCalc holds the kernel.
    /// </summary>
    public static class DefectDetection
    {
        /// <summary>
        /// Marks the defect cells in <paramref name="aOutDefectBuffer"/> (one byte a pixel), counts
        /// them into <paramref name="aOutInspectionResults"/>[image, lane Index] and returns their number.
        /// </summary>
        public static int CalculateDefectImageChannels(int[,] aOutInspectionResults, ExclusiveNativeBuffer aOutDefectBuffer,
                                                       ExclusiveNativeBufferGrRGBTuple aInLiveAverageBuffer, InspectionZonesInfo aZoneInfo,
                                                       ExclusiveNativeBufferGrRGBTuple aInMinReferenceBuffer, ExclusiveNativeBufferGrRGBTuple aInMaxReferenceBuffer,
                                                       int aSearchRadius, int aDefectsInRadius, int aYPad, int gridX, int gridY)
            => nqCalc.CalculateDefectImageChannels(aOutInspectionResults, aOutDefectBuffer,
                                                   aInLiveAverageBuffer.R, aInLiveAverageBuffer.G, aInLiveAverageBuffer.B,
                                                   aZoneInfo.InspectionZones,
                                                   aInMinReferenceBuffer.R, aInMinReferenceBuffer.G, aInMinReferenceBuffer.B,
                                                   aInMaxReferenceBuffer.R, aInMaxReferenceBuffer.G, aInMaxReferenceBuffer.B,
                                                   aSearchRadius, aDefectsInRadius, aYPad, gridX, gridY);
    }
}
