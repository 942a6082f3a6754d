/*
 * Adapts ExclusiveNativeBuffer images to a FeatureMapGaussianSobelOtsu detector. It passes raw
 * memory pointers, the stride, the in-use size, TopLine, CircularRowsMask and an offset to the
 * detector's Process call, then stamps the input's in-use size onto the output buffers. The
 * wrapper creates the detector once in its constructor and releases it on Dispose.
 */
using ImagingCore;
using System;
using TubeContracts.Inspection.Buffers;
using Native;
using System.Drawing;

namespace Brilato.Core
{
    internal class nqFeatureMapGaussianSobelOtsu : ICanny, IDisposable
    {
        private readonly FeatureMapGaussianSobelOtsu mGSO;
        private bool disposedValue;

        public nqFeatureMapGaussianSobelOtsu(int maxWidth, int maxHeight, float thresholdBias,
            byte foreground, byte background, Size edgeDilationKernel, Size edgeExtensionRadius)
        {
            mGSO = new FeatureMapGaussianSobelOtsu(maxWidth, maxHeight, thresholdBias, foreground, background,
                edgeDilationKernel, edgeExtensionRadius);
        }

        /// <summary>
        /// Processes the whole in-use area as one rectangle, writing to both output buffers and
        /// passing null for the final pointer. The input's TopLine and CircularRowsMask are
        /// forwarded unchanged.
        /// </summary>
        public unsafe void DetectCannyEdges(Native.ExclusiveNativeBuffer aInputBuffer, Native.ExclusiveNativeBuffer
                aEdgeImageByte, Native.ExclusiveNativeBuffer aEdgeImageDWord, Point offset = new Point())
        {
            mGSO.Process(aInputBuffer.MemoryPtr.ToPointer(), aInputBuffer.Stride,
                new Size(aInputBuffer.ColumnsInUse, aInputBuffer.RowsInUse),
                new Rectangle(0, 0, aInputBuffer.ColumnsInUse, aInputBuffer.RowsInUse), offset,
                aInputBuffer.TopLine, aInputBuffer.CircularRowsMask,
                aEdgeImageByte.MemoryPtr.ToPointer(),
                aEdgeImageDWord.MemoryPtr.ToPointer(),
                null);
            // The outputs take the input's in-use size, so later readers see the same extent as
            // the input.
            aEdgeImageByte.ColumnsInUse = aEdgeImageDWord.ColumnsInUse = aInputBuffer.ColumnsInUse;
            aEdgeImageByte.RowsInUse = aEdgeImageDWord.RowsInUse = aInputBuffer.RowsInUse;
        }

        /// <summary>
        /// Unlike DetectCannyEdges, the two scratch buffers take the first two output pointers and
        /// aEdgeImageByte goes in the final pointer slot. Only aEdgeImageByte gets its in-use size
        /// updated.
        /// </summary>
        public unsafe void AddDetectedCannyEdges(Native.ExclusiveNativeBuffer aInputBuffer,
                Native.ExclusiveNativeBuffer aEdgeImageByte, Native.ExclusiveNativeBuffer tempBuf1,
                Native.ExclusiveNativeBuffer tempBuf2, Point offset = new Point())
        {
            mGSO.Process(aInputBuffer.MemoryPtr.ToPointer(), aInputBuffer.Stride,
                new Size(aInputBuffer.ColumnsInUse, aInputBuffer.RowsInUse),
                new Rectangle(0, 0, aInputBuffer.ColumnsInUse, aInputBuffer.RowsInUse), offset,
                aInputBuffer.TopLine, aInputBuffer.CircularRowsMask,
                tempBuf1.MemoryPtr.ToPointer(), tempBuf2.MemoryPtr.ToPointer(),
                aEdgeImageByte.MemoryPtr.ToPointer());
            aEdgeImageByte.ColumnsInUse = aInputBuffer.ColumnsInUse;
            aEdgeImageByte.RowsInUse = aInputBuffer.RowsInUse;
        }

        /// <summary>
        /// disposedValue guards this method, so repeated calls release the detector only once; with
        /// disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    mGSO.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
