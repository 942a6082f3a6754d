/*
 * Clears defect positions out of the primary inspection mask and paints them into the zone pixel
 * map: at each position the mask byte is set to zero and the zone pixel is set to the configured
 * mask color. Both public Teach overloads wrap one pass in a Buffers instance. Its constructor
 * captures the two native buffers, the subsampling steps and the color, and its Dispose ends the
 * pass. One overload decodes run-length blob data from a recorded defect entry, and the other
 * takes a list of points. Every point is widened into a square by the TeachDilation setting before
 * it reaches the buffers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using AuxiliaryFunctions.IO;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core
{
    public static class DefectTeaching
    {
        #region Private Classes...
        /// <summary>
        /// Holds the two buffers for one teaching pass. Width and height come from the mask, and
        /// each point is checked against both the subsampled mask size and the zone map size.
        /// </summary>
        private class Buffers : IDisposable
        {
            /// <summary>
            /// Mask bytes are addressed at subsampled coordinates, with Stride as the row pitch.
            /// </summary>
            private readonly ExclusiveNativeBuffer mask;
            /// <summary>
            /// Zone map pixels are 32-bit values at full resolution, with Width as the row length.
            /// </summary>
            private readonly ExclusiveNativeBuffer zonesMaster;
            /// <summary>
            /// Both pointers are read once in the constructor, and every later write goes through
            /// them.
            /// </summary>
            private readonly IntPtr maskPointer;
            private readonly IntPtr masterPointer;
            private readonly int width;
            private readonly int height;
            /// <summary>
            /// Used only to name the debug images of this pass.
            /// </summary>
            private readonly ulong repeat;
            /// <summary>
            /// Divisors from full-resolution to mask coordinates. They stay 1 unless subsampling is
            /// enabled. With xSample 2, x 101 maps to mask column 50.
            /// </summary>
            private readonly int xSample;
            private readonly int ySample;
            /// <summary>
            /// ARGB value of the configured mask color, written into every taught zone pixel.
            /// </summary>
            private int zoneColor;
            public Buffers(ulong repeat)
            {
                // Both buffers come from shared services and are not allocated here, so the writes
                // change the service-held data in place.
                this.mask = tsMemory.Instance.PrimaryInspectionZonesByte;
                this.zonesMaster = ZoneMapService.ZonePixelMap;
                this.xSample = 1;
                this.ySample = 1;
                Color maskColor = ZoneProcessingSettings.MaskColor;
                this.zoneColor = maskColor.ToArgb();
                IInspectionSettings settings = ServiceExtensions.Settings[SettingsType.SI_INSPECTION] as IInspectionSettings;
                // The subsampling steps are read only when subsampling is enabled. Otherwise they
                // stay 1, so the division in Teach leaves coordinates unchanged.
                if (settings.SubsamplingIsEnabled)
                {
                    this.xSample = settings.SubsamplingHorizontal;
                    this.ySample = settings.SubsamplingVertical;
                }
                this.repeat = repeat;

                // The "A" images capture both buffers before any point is taught, and Dispose
                // writes matching "B" images afterwards. The repeat number is padded to seven
                // digits, so repeat 42 gives 0000042_Mask_A_.bmp.
                if (InspectionSettings.GenerateDebugTeachingImages)
                {
                    string path = Path.Combine(Directories.PathDebug, "Teaching");
                    Directory.CreateDirectory(path);
                    DebugImageSaver.SaveFromCompressed(this.mask, Path.Combine(path, $"{repeat:0000000}_Mask_A_.bmp"), true, true);
                    zonesMaster.ToBitmap().Save(Path.Combine(path, $"{repeat:0000000}_Zones_A_.bmp"));
                }

                this.masterPointer = this.zonesMaster.MemoryPtr;
                this.maskPointer = this.mask.MemoryPtr;
                // The mask size bounds the subsampled coordinates. The zone map size is checked
                // separately in Teach.
                this.width = this.mask.Width;
                this.height = this.mask.Height;
            }
            /// <summary>
            /// Writes the after-teaching "B" snapshots when debug images are enabled, and does
            /// nothing else.
            /// </summary>
            public void Dispose()
            {
                if (InspectionSettings.GenerateDebugTeachingImages)
                {
                    string path = Path.Combine(Directories.PathDebug, "Teaching");
                    Directory.CreateDirectory(path);
                    DebugImageSaver.SaveFromCompressed(this.mask, Path.Combine(path, $"{repeat:0000000}_Mask_B_.bmp"), true, true);
                    zonesMaster.ToBitmap().Save(Path.Combine(path, $"{repeat:0000000}_Zones_B_.bmp"));
                }
            }
            /// <summary>
            /// Teaches every point of the square of side 2*dilation+1 centred on (xm, ym). Dilation
            /// 1 gives the 9 points from xm-1..xm+1 by ym-1..ym+1. Points outside either buffer are
            /// dropped by Teach, so squares at an edge are clipped. A negative dilation makes both
            /// loops empty, so nothing is taught.
            /// </summary>
            public void DilatedTeach(int xm, int ym, int dilation)
            {
                if (dilation == 0)
                    Teach(xm, ym);
                else
                {
                    for (int x = xm - dilation; x <= xm + dilation; x++)
                    {
                        for (int y = ym - dilation; y <= ym + dilation; y++)
                        {
                            Teach(x, y);
                        }
                    }
                }
            }
            /// <summary>
            /// Takes full-resolution coordinates. The point must fall inside the mask after
            /// division and inside the zone map, or it is ignored. With xSample 2 and a mask width
            /// of 500, x 999 maps to 499 and passes, while x 1000 maps to 500 and is rejected. The
            /// negative check comes first, because integer division would round small negatives to
            /// zero.
            /// </summary>
            public void Teach(int x, int y)
            {
                if (x < 0 || y < 0 || x / this.xSample >= this.width || y / this.ySample >= this.height
                    || x >= this.zonesMaster.Width || y >= this.zonesMaster.Height)
                    return;
                this.TeachMask(x / this.xSample, y / this.ySample);
                this.TeachZones(x, y);
            }
            /// <summary>
            /// Writes a zero byte at column x of row y, stepping rows by Stride.
            /// </summary>
            unsafe private void TeachMask(int x, int y)
            {
                byte* maskBytes = (byte*)(void*)this.maskPointer;
                maskBytes[y * this.mask.Stride + x] = (byte)0;
            }
            /// <summary>
            /// Rows are stepped by Width in ints, so the zone map is taken to have no row padding.
            /// </summary>
            unsafe private void TeachZones(int x, int y)
            {
                int* zonePixels = (int*)(void*)this.masterPointer;
                zonePixels[y * this.zonesMaster.Width + x] = this.zoneColor;
            }
        }
        #endregion

        /// <summary>
        /// Each of these properties looks up the registry on every access and casts with as. A
        /// missing entry, or one of another type, gives null.
        /// </summary>
        private static ZoneProcessingSettings ZoneProcessingSettings => ServiceExtensions.Settings[SettingsType.SI_ZONE_PROCESSING] as ZoneProcessingSettings;

        private static AutoMatrixDetectionSettings AutoMatrixDetectionSettings => ServiceExtensions.Settings[SettingsType.SI_AUTO_MATRIX_DETECTION] as AutoMatrixDetectionSettings;

        private static IInspectionSettings InspectionSettings => ServiceExtensions.Settings[SettingsType.SI_INSPECTION] as IInspectionSettings;

        static private IWebViewingSettings WebViewingSetting => ServiceExtensions.Settings[SettingsType.SC_WEB_VIEWING] as IWebViewingSettings;

        private static StripeCameraSettings StripeCameraSettings => ServiceExtensions.Settings[SettingsType.SC_STRIPE_CAMERA] as StripeCameraSettings;

        /// <summary>
        /// Supplies the zone pixel map that Buffers captures.
        /// </summary>
        private static ZoneMapService ZoneMapService => ServiceExtensions.Services[ServiceType.Services_Zone_Map] as ZoneMapService;

        /// <summary>
        /// A null entry returns before Buffers is built, so no debug images are written. The using
        /// block ensures Dispose runs after decoding, even if decoding throws.
        /// </summary>
        public static void Teach(TubeRecorder.DefectFile.DefectFileEntryData entry)
        {
            if (entry == null)
                return;

            using (Buffers buffers = new Buffers(entry.CurrentRepeatNumber))
            {
                TeachBlobs(entry, buffers);
            }
        }

        /// <summary>
        /// Same pass for a list of points. The repeat index is cast to ulong only to name the debug
        /// files.
        /// </summary>
        public static void Teach(IEnumerable<(Point Pos, nqDefectBlobFlags Type)> defects, int repeatIndex)
        {
            if (defects == null)
                return;
            using (Buffers buffers = new Buffers((ulong)repeatIndex))
            {
                TeachBlobs(defects, buffers);
            }
        }

        /// <summary>
        /// Walks every stored blob, turns its run-length data into pixel positions, and teaches
        /// each one. When debug images are enabled, it also writes one CSV row per blob.
        /// </summary>
        unsafe private static void TeachBlobs(TubeRecorder.DefectFile.DefectFileEntryData entry, Buffers buffers)
        {
            StringBuilder csv = null;
            if (InspectionSettings.GenerateDebugTeachingImages)
            {
                csv = new StringBuilder();
                csv.AppendLine("BlobNumber;Left;Top;Width;Height;RegX;RegY");
            }

            uint blobs = (uint)entry.NumberOfStoredBlobs;
            // fixed pins BlobsData for the whole loop, so blobsPtr plus each blob's
            // VisualDataOffset stays a valid address.
            fixed(byte* blobsPtr = entry.BlobsData)
            for (uint blobIndex = 0; blobIndex < blobs; blobIndex++)
            {
                // The same CurrentBlob object is reused for every blob. SeekAndParseHeader moves
                // it to blobIndex before Rect, VisualDataOffset and NumberOfRleBlocks are read.
                TubeRecorder.DefectFile.DefectFileEntryBlob blob = entry.CurrentBlob;
                blob.SeekAndParseHeader(blobIndex);
                Rectangle rect = blob.Rect;

                IntPtr rle = (IntPtr)blobsPtr + blob.VisualDataOffset; // Pixel Data
                int left = rect.Left;
                int top = rect.Top;
                int width = rect.Width;
                int height = rect.Height;
                int blocksLeft = blob.NumberOfRleBlocks;
                // RegX and RegY are written only to the CSV row. Taught positions come from the
                // blob rectangle alone.
                int regX = entry.RegX;
                int regY = entry.RegY;

                if (csv != null)
                {
                    csv.AppendLine($"{blobIndex};{left};{top};{width};{height};{regX};{regY}");
                }

                // Read from settings once per blob.
                int dilation = ZoneProcessingSettings.TeachDilation;
                byte* rlePtr = (byte*)(void*)rle;
                // A row wraps back by width columns once the position passes right. For example,
                // left 100 and a rect width of 11 give width 11 and right 110.
                int right = left + width - 1;
                // Decoding
                while (blocksLeft > 0)
                {
                    // Each block holds two lengths, read in turn through the by-ref pointer. The
                    // first moves the position without teaching, and the second teaches that many
                    // consecutive positions.
                    int skipLength = ExclusiveNativeBuffer.UncompressRLELength(ref rlePtr);
                    int teachLength = ExclusiveNativeBuffer.UncompressRLELength(ref rlePtr);
                    blocksLeft--;

                    // With left 100, width 11 and right 110, a skip of 12 reaches 112 and wraps to
                    // 101 on the next row. A following teach length of 3 then teaches 101, 102 and
                    // 103 on that row. The wrap subtracts width once per check.
                    left += skipLength;
                    if (left > right)
                    {
                        left -= width;
                        top++;
                    }
                    // Each taught pixel advances and wraps the same way, so a run can continue
                    // across row ends.
                    for (; teachLength > 0; teachLength--)
                    {
                        buffers.DilatedTeach(left, top, dilation);
                        left++;
                        if (left > right)
                        {
                            left -= width;
                            top++;
                        }
                    }
                }
            }
            
            // Written after all blobs are decoded, and named by the entry's repeat number.
            if(csv != null)
            {
                string path = Path.Combine(Directories.PathDebug, "Teaching");
                Directory.CreateDirectory(path);               
                File.WriteAllText(Path.Combine(path, $"{entry.CurrentRepeatNumber:0000000}_Blobs.csv"), csv.ToString());
            }
        }

        /// <summary>
        /// Writes no CSV. An empty list still builds Buffers, so the debug images are still saved
        /// when enabled.
        /// </summary>
        unsafe private static void TeachBlobs(IEnumerable<(Point Pos, nqDefectBlobFlags Type)> defects, Buffers buffers)
        {
            int dilation = ZoneProcessingSettings.TeachDilation;
            foreach (var spot in defects)
            {
                buffers.DilatedTeach(spot.Pos.X, spot.Pos.Y, dilation);
            }            
        }
    }
}
