namespace Brilato.Core.ImageProcessing
{
    public abstract class BinaryKernelTask : BinaryImageTask
    {
        /// <summary>
        /// Only the constructors and SetNewKernel replace the kernel.
        /// </summary>
        protected Kernel kernel
        {
            get;
            private set;
        }

        public BinaryKernelTask()
        {
            this.kernel = new Kernel(3);
        }

        public BinaryKernelTask(int kernelSize)
        {
            this.kernel = new Kernel(kernelSize);
        }

        /// <summary>
        /// The given instance is stored as is, so it is shared with the caller.
        /// </summary>
        public BinaryKernelTask(Kernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Gets or sets the size of the kernel. Note: If the size is changed, all filter content will be lost.
        /// </summary>
        public int KernelSize
        {
            get
            {
                return this.kernel.Size;
            }
            // Setting the size replaces the kernel, including one that was passed in through the
            // constructor.
            set
            {
                this.SetNewKernel(value);
            }
        }

        /// <summary>
        /// Sets a new kernel with the given size. All filter content will be lost.
        /// </summary>
        /// <param name="newKernelSize">The new kernel size.</param>
        public void SetNewKernel(int newKernelSize)
        {
            this.kernel = new Kernel(newKernelSize);
        }
    }
}
