/*
 * Returns the average of the kernel values, with the fraction dropped by the byte cast: values 10
 * and 11 give 10.
 */
namespace Brilato.Core.ImageProcessing
{
    public class MeanProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] values = kernel.GetData();
            double calc = 0.0;
            foreach (byte value in values)
            {
                calc += value;
            }

            return (byte)(calc / values.Length);
        }
    }
}
