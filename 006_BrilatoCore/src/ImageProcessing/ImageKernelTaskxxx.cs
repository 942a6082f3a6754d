/*
 * Base for image tasks that carry a square Kernel: it is 3x3 unless a size or kernel is given, and
 * SetNewKernel swaps in a new zero-filled one.
 */
namespace Brilato.Core.ImageProcessing {
    public abstract class ImageKernelTaskxxx : ImageTask {
        protected Kernel kernel { get; set; }

        public ImageKernelTaskxxx() {
            kernel = new Kernel(3);
        }

        public ImageKernelTaskxxx(int kernelSize) {
            kernel = new Kernel(kernelSize);
        }
        public ImageKernelTaskxxx(Kernel kernel) {
            this.kernel = kernel;
        }
        public void SetNewKernel(int newKernelSize) {
            kernel = new Kernel(newKernelSize);
        }
    }
}
