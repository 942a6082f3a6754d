/*
 * Owns the three images used to show a defect: the defect mask, the defect image and the reference
 * image. They are allocated together in the constructor, replaced together by UpdateSize and
 * released together by Dispose.
 */
using System;
using TubeContracts.Inspection.Buffers;
using Native;

namespace Brilato.Core
{
    public class RewinderImageBuffer : DefectImageBuffers, IDisposable
    {
        /// <summary>
        /// Extra rows added to every buffer's height; a requested height of 1000 gives 1102-row
        /// buffers.
        /// </summary>
        private const int GridBufferHeight = 102;

        public RewinderImageBuffer(int width, int height, string name = "")
        {
            AllocateBuffers(width, height, name);
        }

        public void UpdateSize(int width, int height)
        {
            FreeBuffers();
            // Reallocated buffers get no name prefix, so they are named like "_DefectImage".
            AllocateBuffers(width, height);
        }

        private void AllocateBuffers(int aWidth, int aHeight, string name = "")
        {
            int width = aWidth;
            int height = aHeight + GridBufferHeight;
            // The mask uses 1 byte per pixel; the other two use the default of 4.
            DefectMaskImage = AllocateBuffer(width, height, name + "_DefectMaskImage", 1);
            DefectImage = AllocateBuffer(width, height, name + "_DefectImage");
            ReferenceImage = AllocateBuffer(width, height, name + "_ReferenceImage");

        }

        private static ExclusiveNativeBuffer AllocateBuffer(int width, int height, string name = "", int bpp = 4)
        {
            return new ExclusiveNativeBuffer(name, width, height, bpp, false)
            {
                ColumnsInUse = width,
                RowsInUse = height
            };
        }


        /// <summary>
        /// The null-conditional disposal and the reset to null let FreeBuffers, and so Dispose, run
        /// more than once.
        /// </summary>
        private void FreeBuffers()
        {
            DefectMaskImage?.Dispose();
            DefectImage?.Dispose();
            ReferenceImage?.Dispose();

            DefectImage = null;
            DefectMaskImage = null;
            ReferenceImage = null;
        }

        public void Dispose()
        {
            FreeBuffers();
        }
    }
}
