/*
 * Base for kernels holding their data and size; Radius is integer half the size, so size 5 gives
 * radius 2.
 */
namespace Brilato.Core.ImageProcessing
{
    public abstract class KernelBase<TA, TS>
    {
        protected int size;
        protected TA data;
        public TA Data { get { return data; } }
        public int Size { get { return size; } }
        public int Radius { get { return size / 2; } }
    }
}
