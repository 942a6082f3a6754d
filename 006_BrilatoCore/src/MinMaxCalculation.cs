using Native;

namespace Brilato.Core
{
    /// <summary>
    /// The grid-cell sums of the coarse inspection over the colour planes of a tuple: the live
    /// repeat's sums and the reference's min/max band. nqCalc holds the kernels.
    /// </summary>
    public static class MinMaxCalculation
    {
        /// <summary>The registered live repeat summed per grid cell into the R, G and B planes of <paramref name="aOutLiveAverageBuffer"/>.</summary>
        public static void CalculateLiveAverageChannels(int aRegX, int aRegY, ExclusiveNativeBuffer aInBuffer,
                                                        ExclusiveNativeBufferGrRGBTuple aOutLiveAverageBuffer,
                                                        int aGridSizeX, int aGridSizeY)
        {
            nqCalc.CalculateLiveAverageChannels(aRegX, aRegY, aInBuffer,
                                                aOutLiveAverageBuffer.R, aOutLiveAverageBuffer.G, aOutLiveAverageBuffer.B,
                                                aGridSizeX, aGridSizeY);
            aOutLiveAverageBuffer.ColumnsInUse = aOutLiveAverageBuffer.R.ColumnsInUse;
            aOutLiveAverageBuffer.RowsInUse = aOutLiveAverageBuffer.R.RowsInUse;
        }

        /// <summary>The reference's grid-cell sums widened by the colour (relative) and light (absolute) tolerances.</summary>
        public static void CalculateMinMaxOnCurrentBufferChannels(ExclusiveNativeBuffer aBuffer,
                                                                  ExclusiveNativeBufferGrRGBTuple aMinReferenceBuffer,
                                                                  ExclusiveNativeBufferGrRGBTuple aMaxReferenceBuffer,
                                                                  int aGridSizeX, int aGridSizeY,
                                                                  double aLightToleranceRed, double aLightToleranceGreen, double aLightToleranceBlue, bool aUniformLightToleranceScale,
                                                                  double aColorToleranceRed, double aColorToleranceGreen, double aColorToleranceBlue)
            => nqCalc.CalculateMinMaxOnCurrentBufferChannels(aBuffer, aMinReferenceBuffer, aMaxReferenceBuffer, aGridSizeX, aGridSizeY,
                                                             aLightToleranceRed, aLightToleranceGreen, aLightToleranceBlue, aUniformLightToleranceScale,
                                                             aColorToleranceRed, aColorToleranceGreen, aColorToleranceBlue);
    }
}
