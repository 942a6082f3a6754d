/*
 * Returns the largest kernel value, which is the last element after an ascending sort.
 */
namespace Brilato.Core.ImageProcessing
{
    public class MaximumProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] values = kernel.GetData();
            System.Array.Sort(values);
            return values[values.Length - 1];
        }
    }
}
