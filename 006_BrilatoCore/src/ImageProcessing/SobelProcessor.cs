/*
 * Computes a Sobel edge strength for one 3×3 neighbourhood: it correlates the kernel's nine values
 * with two Sobel masks of opposite orientation and returns the scaled gradient magnitude as a
 * byte.
 */
namespace Brilato.Core.ImageProcessing
{
    public class SobelProcessor : IKernelProcessor
    {
        protected int[] sobelKernelVer = new int[]
        {
            -1, 0, 1,
            -2, 0, 2,
            -1, 0, 1
        };

        protected int[] sobelKernelHor = new int[]
        {
            -1, -2, -1,
             0,  0,  0,
             1,  2,  1
        };

        public byte Process( Kernel kernel)
        {
            var sobelKernelVer = this.sobelKernelVer;
            var sobelKernelHor = this.sobelKernelHor;
            var data = kernel.GetData();
            var gradientVer = 0;
            var gradientHor = 0;
            for (var i = 0; i < 3*3; ++i)
            {
                gradientVer += sobelKernelVer[i] * data[i];
                gradientHor += sobelKernelHor[i] * data[i];
            }
                
            // The magnitude is sqrt(2.5·(gv²+gh²)), clamped to 0..255 and truncated. A step of 10
            // between the outer columns gives 40 and 0, hence 63; a step of 100 saturates at 255.
            return (byte)System.Math.Max((double)0, System.Math.Min((double)255, System.Math.Sqrt((double)gradientVer * (double)gradientVer * 2.5 + (double)gradientHor * (double)gradientHor * 2.5)));
        }
    }
}
