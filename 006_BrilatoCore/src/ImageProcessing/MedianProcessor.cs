/*
 * Sorts the kernel values and returns the middle one; for an even count, it returns the upper of
 * the two middle values.
 */
namespace Brilato.Core.ImageProcessing
{
    public class MedianProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] values = kernel.GetData();
            System.Array.Sort(values);
            return values[values.Length / 2];
        }
    }
}
