/*
 * Returns the smallest kernel value, which is the first element after an ascending sort.
 */
namespace Brilato.Core.ImageProcessing
{
    public class MinimumProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] values = kernel.GetData();
            System.Array.Sort(values);
            return values[0];
        }
    }
}
