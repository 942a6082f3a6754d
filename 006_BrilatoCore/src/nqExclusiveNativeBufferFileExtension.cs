/*
 * Extension methods that move image data in and out of ExclusiveNativeBuffer. They widen 8-bit
 * gray to 32-bit, write raw pixels to a Win32 file handle, and rebuild defect images and masks
 * from the run-length encoded blob data of a DefectFileEntryData. The reconstruct methods first
 * size the buffer's in-use area from the entry's reference dimensions. They then pin BlobsData and
 * walk the blobs through the entry's CurrentBlob cursor, choosing a decoder by blob version. Mask
 * output encodes defect categories as gray levels from 249 to 255, chosen from blob flags or from
 * the defect type when zone colors are requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Brilato.Core.ImageProcessing;
using Native;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeInterop;
using TubeRecorder.DefectFile;

namespace Brilato.Core
{
    static public partial class nqExclusiveNativeBufferFileExtension
    {
        #region DLL Imports

        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static extern IntPtr MemCpy(IntPtr pDest, IntPtr pSrc, ulong length);

        /// <summary>
        /// Used to clear mask buffers before blobs are drawn into them.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static extern void ZeroMemory(IntPtr Destination, int Length);

        #endregion

        /// <summary>
        /// One converter instance is shared by every CopyTo32Gray call.
        /// </summary>
        private static Gray8ToGray32 s_grayTask = new Gray8ToGray32();

        public static void CopyTo32Gray(
            this ExclusiveNativeBuffer src, ExclusiveNativeBuffer dest)
        {
            if (src == null)
                throw new ArgumentNullException(nameof(src));
            if (dest == null)
                throw new ArgumentNullException(nameof(dest));

            // Only the source's stride and in-use size are passed; the destination's dimensions
            // are not checked here.
            s_grayTask.Run(src.MemoryPtr, dest.MemoryPtr, src.Stride, src.ColumnsInUse, src.RowsInUse);
        }

        public static void WriteToStream(
            this ExclusiveNativeBuffer buffer, Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            if (fileHandle == null)
                throw new ArgumentNullException(nameof(fileHandle));

            // nativ BUFFER
            IntPtr tFileHandle = fileHandle.DangerousGetHandle();
            bool addRefSuccess = tFileHandle != IntPtr.Zero;
            // DangerousAddRef keeps the SafeFileHandle from being closed while WriteFile uses the
            // raw handle, and DangerousRelease follows the call. If the handle is already closed,
            // AddRef throws and nothing is written.
            fileHandle.DangerousAddRef(ref addRefSuccess);
            IntPtr pBuff = buffer.MemoryPtr;
            // The count ignores Stride, so one contiguous block starting at MemoryPtr is written.
            // For example, 1000 rows × 2048 columns × 1 byte per pixel gives 2,048,000 bytes.
            UInt32 writeCount = (UInt32)(buffer.RowsInUse * buffer.ColumnsInUse * buffer.BytesPerPixel);
            UInt32 nNumberOfBytesWritten;
            // No OVERLAPPED structure is passed.
            bool bResult = Kernel32.WriteFile(tFileHandle, pBuff, writeCount, out nNumberOfBytesWritten, IntPtr.Zero);
            fileHandle.DangerousRelease();
            // A failed call and a short write both throw, each carrying the last Win32 error text.
            if (!bResult)
            {
                string errorMessage = Kernel32.GetWinIoErrorMessage();
                throw new Exception(string.Format("Kernel32.WriteFile: Error write to file stream! Message is {0}", errorMessage));
            }
            if (writeCount != nNumberOfBytesWritten)
            {
                string errorMessage = Kernel32.GetWinIoErrorMessage();
                throw new Exception(string.Format("Kernel32.WriteFile: Not all bytes are written to file stream! Message is {0}", errorMessage));
            }
        }

        /// <summary>
        /// Renders each stored blob of the entry as gray levels in refBuffer; with keepPixel true,
        /// existing content stays and blobs are drawn over it.
        /// </summary>
        public static unsafe void AsDefectMaskToByteBuffer(
            this DefectFileEntryData aEntryData, ExclusiveNativeBuffer refBuffer, bool showBlobsInZoneColorsAfterSelectionOfRollmapDefect = false, bool keepPixel = false)
        {
            if (aEntryData == null)
                throw new System.ArgumentNullException("aEntryData");
            if (refBuffer == null)
                throw new System.ArgumentNullException("refBuffer");

            refBuffer.RowsInUse = (int)aEntryData.AssociatedReferenceRowsInUse;
            refBuffer.ColumnsInUse = (int)aEntryData.AssociatedReferenceColumnsInUse;

            if (!keepPixel)
            {
                // Clears the whole allocation, Stride × Height, not only the in-use area, so
                // pixels outside the new in-use size become zero too.
                ZeroMemory(refBuffer.MemoryPtr, refBuffer.Stride * refBuffer.Height);
            }

            uint blobNumbers = (uint)aEntryData.NumberOfStoredBlobs;

            // Pinning BlobsData keeps its address fixed while pointers into it are passed to the
            // decoders.
            fixed (byte* pBlobData = aEntryData.BlobsData)
            {
                for (uint i = 0; i < blobNumbers; i++)
                {
                    // The same cursor object is re-seeked to blob i; after parsing, its Rect,
                    // Version, offsets and flags describe that blob.
                    DefectFileEntryBlob currentBlob = aEntryData.CurrentBlob;
                    currentBlob.SeekAndParseHeader(i);
                    Rectangle rect = currentBlob.Rect;

                    // Version 0 blobs are decoded with width and height plus one. Later versions
                    // use the stored values through the compressed decoder.
                    if (currentBlob.Version == 0)
                    //v0
                    {
                        refBuffer.ReconstructByteMaskDefectStream((IntPtr)pBlobData + currentBlob.VisualDataOffset,
                            rect.Left, rect.Top, rect.Width + 1, rect.Height + 1, currentBlob.NumberOfRleBlocks, GetDefectMaskGrayValue(currentBlob, showBlobsInZoneColorsAfterSelectionOfRollmapDefect));
                    }
                    else
                    {
                        refBuffer.ReconstructByteMaskCompressedDefectStream((IntPtr)pBlobData + currentBlob.VisualDataOffset,
                            rect.Left, rect.Top, rect.Width, rect.Height, currentBlob.NumberOfRleBlocks, GetDefectMaskGrayValue(currentBlob, showBlobsInZoneColorsAfterSelectionOfRollmapDefect));
                    }
                }
            }
        }

        /// <summary>
        /// Draws the rectangles of the given defect areas over whatever refBuffer already holds;
        /// areas with ShowRect false are skipped.
        /// </summary>
        public static void DefectAreasToByteBuffer(
            this DefectFileEntryData aEntryData, ExclusiveNativeBuffer refBuffer, IEnumerable<DefectAreaHeaderV3> defectAreas, bool showBlobsInZoneColorsAfterSelectionOfRollmapDefect = false)
        {
            if (aEntryData == null)
                throw new System.ArgumentNullException("aEntryData");
            if (refBuffer == null)
                throw new System.ArgumentNullException("refBuffer");
            if (defectAreas == null)
                throw new System.ArgumentNullException("defectAreas");

            refBuffer.RowsInUse = (int)aEntryData.AssociatedReferenceRowsInUse;
            refBuffer.ColumnsInUse = (int)aEntryData.AssociatedReferenceColumnsInUse;


            var visualize = new nqVisualDefectEnhancement();


            foreach (var defectArea in defectAreas)
            {
                if (!defectArea.ShowRect)
                {
                    continue;
                }

                // Without zone colors every rectangle is 255. With them, EagleScan gives 249,
                // OuterSphere 250, InnerSphere 251, Pooling 252, and ProcessGrabberRules takes its
                // value from the sub type's flags. Any other type stays 255.
                byte bgray = 255;
                if (showBlobsInZoneColorsAfterSelectionOfRollmapDefect)
                {
                    switch (defectArea.DefectType)
                    {
                        case InspectionDefectType.EagleScan:
                            bgray = 249;
                            break;
                        case InspectionDefectType.ProcessGrabberRules:
                            // SubDefectType is reinterpreted as nqDefectBlobFlags, so a sub type
                            // holding the OUTER_SPHERE bit gets 254, just as a blob would.
                            bgray = GetDefectMaskGrayValue((nqDefectBlobFlags)(int)defectArea.SubDefectType, showBlobsInZoneColorsAfterSelectionOfRollmapDefect);
                            break;
                        case InspectionDefectType.Pooling:
                            bgray = 252;
                            break;
                        case InspectionDefectType.InnerSphere:
                            bgray = 251;
                            break;
                        case InspectionDefectType.OuterSphere:
                            bgray = 250;
                            break;
                    }
                }

                visualize.RectangleToBuffer(defectArea.Rect, refBuffer, bgray);
            }
        }

        private static byte GetDefectMaskGrayValue(DefectFileEntryBlob blob, bool useZoneColors)
        {
            return GetDefectMaskGrayValue(blob.DefectFlags, useZoneColors);
        }

        /// <summary>
        /// OUTER_SPHERE is tested first, so flags with both sphere bits give 254 and INNER_SPHERE
        /// alone gives 253. Every other case, including useZoneColors false, gives 255.
        /// </summary>
        private static byte GetDefectMaskGrayValue(nqDefectBlobFlags defectFlags, bool useZoneColors)
        {
            if (useZoneColors)
            {
                if (defectFlags.HasFlag(nqDefectBlobFlags.OUTER_SPHERE))
                {
                    return 254;
                }
                else if (defectFlags.HasFlag(nqDefectBlobFlags.INNER_SPHERE))
                {
                    return 253;
                }
            }
            return 255;
        }

        /// <summary>
        /// Rebuilds the color defect image from blob data without clearing the buffer first, so
        /// pixels outside the blobs keep their earlier content.
        /// </summary>
        public static unsafe void AsDefectImageToBuffer(
            this DefectFileEntryData aEntryData, ExclusiveNativeBuffer refBuffer)
        {
            if (aEntryData == null)
                throw new System.ArgumentNullException("aEntryData");
            if (refBuffer == null)
                throw new System.ArgumentNullException("refBuffer");

            uint blobNumbers = (uint)aEntryData.NumberOfStoredBlobs;
            refBuffer.RowsInUse = (int)aEntryData.AssociatedReferenceRowsInUse;
            refBuffer.ColumnsInUse = (int)aEntryData.AssociatedReferenceColumnsInUse;

            fixed (byte* pBlobData = aEntryData.BlobsData)
            {
                for (uint i = 0; i < blobNumbers; i++)
                {
                    DefectFileEntryBlob currentBlob = aEntryData.CurrentBlob;
                    currentBlob.SeekAndParseHeader(i);

                    // Version 0 gets width and height plus one; later versions also pass RLESize
                    // to the compressed decoder.
                    if (currentBlob.Version == 0)
                        //v0
                        refBuffer.ReconstructBgrDefectStream((IntPtr)pBlobData + currentBlob.VisualDataOffset,
                            (int)currentBlob.Left, (int)currentBlob.Top, currentBlob.Width + 1, currentBlob.Height + 1, currentBlob.NumberOfRleBlocks);
                    else
                        refBuffer.ReconstructBgrCompressedDefectStream((IntPtr)pBlobData + currentBlob.VisualDataOffset,
                            (int)currentBlob.Left, (int)currentBlob.Top, currentBlob.Width, currentBlob.Height,
                            currentBlob.NumberOfRleBlocks, currentBlob.RLESize);
                }
            }
        }

        /// <summary>
        /// Checks both arguments, then forwards to the overload that takes the buffer first.
        /// </summary>
        public static void AsReferenceImageToBuffer(
            this DefectFileEntryData aEntryData, ExclusiveNativeBuffer aBuffer)
        {
            if (aEntryData == null)
                throw new System.ArgumentNullException("aEntryData");
            if (aBuffer == null)
                throw new System.ArgumentNullException("aBuffer");

            AsReferenceImageToBuffer(aBuffer, aEntryData);
        }

    }
}
