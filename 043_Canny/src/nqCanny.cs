using Brilato.Core;

namespace Canny
{
    /// <summary>
    /// The original Canny edge detector (CannyImplementation.Original). It finds the same edges with
    /// the same parameters as its optimized successor nqCannyOptimized, whose work it shares.
    /// </summary>
    public class nqCanny : nqCannyOptimized
    {
        public nqCanny(int aMaxWidth, int aMaxHeight, float aMaxHysteresisThreshold, float aMinHysteresisThreshold, int aGaussianMaskSize, float aSigmaForGaussianKernel, bool aPerformEdgeDilationTwice, int aEdgeExtensionRadius)
            : base(aMaxWidth, aMaxHeight, aMaxHysteresisThreshold, aMinHysteresisThreshold, aGaussianMaskSize, aSigmaForGaussianKernel, aPerformEdgeDilationTwice, aEdgeExtensionRadius)
        {
        }
    }
}
