/*
 * Selects one value from a kernel by rank. It sorts the values and lays the sorted array out as a
 * square grid. It then takes the standard deviation of the horizontal and of the vertical
 * neighbour differences on that grid. The sum of both deviations, divided by the value range,
 * becomes the index into the sorted values.
 */
using System;

namespace Brilato.Core.ImageProcessing
{
    public class AdaptiveRankOrderComplexProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            var data = kernel.GetData();
            int size = data.Length;
            // Every gradient below is taken on the sorted array read row by row, not on the
            // original pixel layout, so each difference is zero or positive.
            Array.Sort(data);
            var min = data[0];
            var range = data[data.Length - 1] - min;

            if (range == 0)
            {
                return data[size / 2];
            }

            // The kernel is treated as a square: 9 values give side 3 and gradsSize 3 * 2 = 6,
            // which is also the count of vertical differences.
            int side = (int)Math.Sqrt(size);
            int gradsSize = side * (side - 1);

            var horizGrads = new double[gradsSize];

            var sum = 0.0;
            int index = 0;
            for (int y = 0; y < side; ++y)
            {
                for (int x = 0; x < side - 1; ++x)
                {
                    int xindex = (y * side) + x;

                    var grad = (double)data[xindex + 1] - data[xindex];
                    sum += grad;

                    horizGrads[index++] = grad;
                }
            }
            // The mean divides by gradsSize, the number of gradients.
            var h_mean = sum / gradsSize;
            var h_sigma = 0.0;
            for (int i = 0; i < gradsSize; ++i)
            {
                h_sigma += Math.Pow(horizGrads[i] - h_mean, 2);
            }
            h_sigma /= gradsSize;
            h_sigma = Math.Sqrt(h_sigma);

            sum = 0.0;
            index = 0;
            for (int y = 1; y < side; ++y)
            {
                for (int x = 0; x < side; ++x)
                {
                    int xyindex = (y * side) + x;

                    var grad = data[xyindex] - data [xyindex - side];
                    sum += grad;

                    // The horizontal deviation is already computed, so the same buffer is reused
                    // for the vertical differences.
                    horizGrads[index++] = grad;
                }
            }
            var v_mean = sum / gradsSize;
            var v_sigma = 0.0;
            for (int i = 0; i < gradsSize; ++i)
            {
                v_sigma += Math.Pow(horizGrads[i] - v_mean, 2);
            }
            v_sigma /= gradsSize;
            v_sigma = Math.Sqrt(v_sigma);

            // Each difference lies in 0..range, so each sigma is at most range / 2 and e lies in
            // 0..1; the cast makes the index 0, and 1 only when e is exactly 1.
            var e = (h_sigma + v_sigma) / range;

            var result = (int)e;

            return data[result];
        }
    }
}
