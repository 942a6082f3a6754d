using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;

namespace TubeSpeedAlgorithms
{
    unsafe public partial class nqBlobFilter
    {
        /// <summary>
        /// Writes the valid blobs of the last filtered repeat into the blob ring buffer, one record
        /// a blob: a DefectHeaderV3 (flags, bounds, lanes and image), the blob's pixels run-length
        /// coded over its bounding box, then the live colours of its pixels (taken from the
        /// snapshot, shifted by the registration <paramref name="regX"/>). With auto waste, blobs
        /// in wasted lanes only are left out (IgnoredBlobs). <paramref name="blobDefectFlags"/>
        /// gets the lanes and images of each defect flag.
        /// </summary>
        public DefectStreamInfo WriteDefectsToMemoryStream(List<BlobInfo> blobs, int regX, IExclusiveNativeSnapshotBuffer snapshot, IExclusiveNativeBuffer featureMap,
                                                           IByteRingBuffer buffer, WasteOperationControl wasteOperationControl, ILane[] lanes, bool autoWasteEnabled,
                                                           int repeatIndex, ref FlagedMasks<nqDefectBlobFlags> blobDefectFlags)
        {
            var info = new DefectStreamInfo { DataBuffer = buffer, StartPos = buffer.WritePosition };
            blobDefectFlags = new FlagedMasks<nqDefectBlobFlags>();
            if (blobs.Count == 0)
                return info;

            // The live colours of the filtered (result-mask) grid, one BGRA pixel a cell, rows one
            // after the other, as the stream writer reads them.
            int columns = filter->FilteredColumns, rows = filter->FilteredRows;
            int dh = Math.Max(1, filter->DownsamplingHorizontal), dv = Math.Max(1, filter->DownsamplingVertical);
            var live = new Native.ExclusiveNativeBuffer("blob live", columns, rows);
            var liveSource = (Native.ExclusiveNativeBuffer)snapshot;
            try
            {
                for (int y = 0; y < rows && y * dv < liveSource.RowsInUse; y++)
                {
                    uint* src = (uint*)liveSource.Row(y * dv);
                    uint* dst = (uint*)live.Row(y);
                    for (int x = 0; x < columns; x++)
                    {
                        int sx = x * dh + regX;
                        dst[x] = sx >= 0 && sx < liveSource.Width ? src[sx] : 0;
                    }
                }

                int headerSize = Marshal.SizeOf(typeof(DefectHeaderV3));
                foreach (var blob in blobs)
                {
                    if (!blob.Valid)
                        continue;
                    if (autoWasteEnabled && (blob.LaneMask & ~wasteOperationControl.WasteMask) == 0)
                    {
                        info.IgnoredBlobs++;
                        continue;
                    }
                    var rect = blob.Rect;
                    var flags = (nqDefectBlobFlags)(blob.DefectFlags | (uint)nqDefectBlobFlags.dbfHasLivePixels);
                    byte image = ImageMaskOf(rect.Top + rect.Height / 2);

                    int area = rect.Width * rect.Height;
                    var data = new byte[headerSize + 8 * area + 64];
                    int written;
                    fixed (byte* p = data)
                    {
                        written = WriteSingleDefectToMemoryStreamFromExclBuffer((IntPtr)(p + headerSize), live, (ushort)flags, blob.BlobNumber, 0,
                            featureMap as Native.ExclusiveNativeBuffer);
                        var header = new DefectHeaderV3
                        {
                            DefectFlags = flags,
                            NumberOfDefectPixels = blob.DefectPixels,
                            NumberOfRLEBlocks = filter->LastRleBlocks,
                            RLESize = filter->LastRleSize,
                            x1 = (ushort)rect.Left,
                            y1 = (ushort)rect.Top,
                            x2 = (ushort)(rect.Right - 1),
                            y2 = (ushort)(rect.Bottom - 1),
                            Version = DefectHeaderV3.CurrentVersion,
                            HeaderSize = (byte)headerSize,
                            NumberOfDefectPixelsStructured = blob.DefectPixels,
                            LaneMask = blob.LaneMask,
                            ImageMask = image,
                            RecordSize = headerSize + written
                        };
                        Marshal.StructureToPtr(header, (IntPtr)p, false);
                        GC.KeepAlive(this);
                        long position = buffer.Write(data, 0, header.RecordSize);
                        info.DefectAreas.Add(new DefectArea { EnhancedRect = rect, BlobHeaderOffset = position, Header = header, HasData = true, Count = 1 });
                        info.Size += header.RecordSize;
                        info.WrittenBlobs++;
                        for (int bit = 1; bit <= ushort.MaxValue && bit != 0; bit <<= 1)
                        {
                            if (((ushort)flags & bit) != 0)
                                blobDefectFlags.Or((nqDefectBlobFlags)bit, header.LaneImageMask);
                        }
                    }
                }
            }
            finally
            {
                live.Dispose();
            }
            return info;
        }

        /// <summary>The image of the repeat row <paramref name="y"/> lies in (the images of the inspection zones), as one bit.</summary>
        private static byte ImageMaskOf(int y)
        {
            var images = Brilato.Core.nqCalc.images;
            if (images == null)
                return 0;
            for (int i = 0; i + 1 < images.Length; i++)
            {
                if (y >= images[i] && y < images[i + 1])
                    return (byte)(1 << i);
            }
            return 0;
        }
    }
}
