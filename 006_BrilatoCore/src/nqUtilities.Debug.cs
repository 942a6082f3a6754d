using System;
using System.Drawing.Imaging;
using System.IO;
using Native;
using TubeContracts.Inspection.Buffers;

namespace Brilato.Core
{
    /// <summary>
    /// Debug output of the inspection (images and arrays saved into a folder) and the row count of
    /// the traversing camera's reference image sequence.
    /// </summary>
    public static unsafe partial class nqUtilities
    {
        /// <summary>Saves each plane of <paramref name="buffers"/>; <paramref name="fileFormat"/> gets the plane name for {0}.</summary>
        public static void SaveMultichannelColorBuffers(ExclusiveNativeBufferGrRGBTuple buffers, string directory, string fileFormat)
        {
            buffers.SaveMultichannelColorBuffers(directory, fileFormat);
        }

        /// <summary>
        /// Saves everything an inspection of one repeat worked on into a folder of its own under the
        /// debug folder (reference, result mask, live repeat, live average, min/max references,
        /// inspection zones, feature map) with a text file of its numbers; returns the folder.
        /// </summary>
        public static string EmergencySaveImages(int repeat, long posIndex, bool fineInspection, int regX, int regY, int gridCells,
                                                 IExclusiveNativeBuffer reference, ExclusiveNativeBuffer resultMask, ExclusiveNativeBuffer live,
                                                 ExclusiveNativeBufferGrRGBTuple avgLive, ExclusiveNativeBufferGrRGBTuple min, ExclusiveNativeBufferGrRGBTuple max,
                                                 ExclusiveNativeBuffer inspectionZones, ExclusiveNativeBuffer featureMap,
                                                 bool useCoarseInspection, bool useFineInspection)
        {
            string path = Path.Combine(AuxiliaryFunctions.IO.Directories.PathDebug,
                "Emergency_" + repeat + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(path);
            File.WriteAllLines(Path.Combine(path, "Inspection.txt"), new[]
            {
                "Repeat=" + repeat, "Line=" + posIndex, "FineInspection=" + fineInspection, "RegX=" + regX, "RegY=" + regY,
                "GridCells=" + gridCells, "UseCoarseInspection=" + useCoarseInspection, "UseFineInspection=" + useFineInspection
            });
            (reference as ExclusiveNativeBuffer)?.SaveBuffer(path, "Reference.bmp");
            using (var bmp = resultMask.AsGrayscaleToBitmap(false))
                bmp.Save(Path.Combine(path, "ResultMask.bmp"), ImageFormat.Bmp);
            live.SaveBuffer(path, "Live.bmp");
            avgLive.SaveMultichannelColorBuffers(path, "AvgLive{0}.bmp");
            min.SaveMultichannelColorBuffers(path, "MinRef{0}.bmp");
            max.SaveMultichannelColorBuffers(path, "MaxRef{0}.bmp");
            inspectionZones?.SaveBuffer(path, "InspectionZones.bmp");
            featureMap?.SaveBuffer(path, "FeatureMap.bmp");
            return path;
        }

        /// <summary>
        /// The rows a reference image sequence covers in the ring buffer, image after image: the
        /// first image starts the count, each next one (the last with the shorter distance between
        /// images the caller gives) adds its height.
        /// </summary>
        public static void AppendBufferContinuousSkip(bool first, bool last, int height, ref int rowsInUse)
        {
            rowsInUse = (first ? 0 : rowsInUse) + height;
        }

        /// <summary>Saves <paramref name="columns"/> x <paramref name="rows"/> of <paramref name="buffer"/> as a bitmap file.</summary>
        public static void SaveBufferCR(ExclusiveNativeBuffer buffer, string directory, string fileName, int columns, int rows)
        {
            Directory.CreateDirectory(directory);
            using (var bmp = buffer.ToBitmap(columns, rows, buffer.IsGray))
                bmp.Save(Path.Combine(directory, fileName), ImageFormat.Bmp);
        }

        /// <summary>Writes <paramref name="count"/> Int32 values of the native array <paramref name="values"/> from <paramref name="start"/> on, one a line.</summary>
        public static void SaveInt32Array(IntPtr values, string directory, string fileName, int start, int count)
        {
            Directory.CreateDirectory(directory);
            int* p = (int*)values;
            var lines = new string[count];
            for (int i = 0; i < count; i++)
                lines[i] = p[start + i].ToString();
            File.WriteAllLines(Path.Combine(directory, fileName), lines);
        }
    }
}
