/*
 * Selects a rank from the entropy of the gaps between sorted kernel values: equal gaps pick the
 * minimum, and a range held in one gap picks the maximum.
 */
using System;

namespace Brilato.Core.ImageProcessing
{
    public class AdaptiveRankOrderLogProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            var data = kernel.GetData();
            Array.Sort(data);

            var min = data[0];
            var range = data[data.Length - 1] - min;

            double entropy = 0;
            var end = data.Length - 1;

            if (range < 1)
            {
                return data[0];
            }

            for (int i = 0; i < end; i++)
            {
                double p = (double)(data[i + 1] - data[i]) / range;
                double l = p == 0 ? 0 : Math.Log(p, 2);
                entropy += p * l;
            }

            // With 9 values in 8 equal gaps, entropy is -3 and log2(8) is 3, so s is 0 and val
            // clamps to 0.
            double s = 1 + (entropy / Math.Log(end, 2));
            int val = Math.Max(0, (int)Math.Round(s * data.Length) - 1);

            return data[val];
        }
    }
}
