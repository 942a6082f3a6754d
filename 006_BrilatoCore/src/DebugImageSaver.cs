/*
 * Writes debug images as BMP files into one directory when saving is enabled, taking native
 * buffers, bitmaps, images, regions and raw pixel pointers. Each instance method returns at once
 * when DoSave is false and places the file name under the directory. The static SaveFromCompressed
 * takes a full path and its own flag instead. Pixels can optionally pass through a per-pixel
 * evaluation that raises low non-zero values by 100.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageUI.WpfControls;
using Brilato.Core;
using Brilato.Core.ImageProcessing;
using Native;
using Image = Brilato.Core.ImageProcessing.Image;
using Region = Brilato.Core.ImageProcessing.Region;

namespace Brilato.Core
{
    public class DebugImageSaver
    {
        public bool DoSave { get; }
        private readonly string m_path;

        /// <summary>
        /// Copies one 32-bit pixel and, if its lowest byte is 1 to 127, adds 100 to that byte while
        /// keeping the upper 24 bits. For example, 0x00FF0010 has low byte 16 and becomes
        /// 0x00FF0074 (116). The result is at most 227, so the byte cannot overflow, and zero or
        /// values of 128 and up are copied unchanged.
        /// </summary>
        private static readonly unsafe Action<IntPtr, IntPtr> inspectionZonePixelEvaluation = (s, t) =>
        {
            var sourcePixel = (uint*) s;
            var targetPixel = (uint*) t;
            *targetPixel = *sourcePixel;
            var value = (byte) (*targetPixel);
			if (value > 0 && value < 128)
            {
                value += 100;
                *targetPixel = ((*targetPixel >> 8) << 8) + value;
            }
        };

        public DebugImageSaver(string path, bool doSaveImages)
        {
            m_path = path;
            DoSave = doSaveImages;
            // The directory is created only when saving is on, so otherwise no folder is touched.
            if (doSaveImages)
                Directory.CreateDirectory(path);
        }

        public void ClearDirectory()
        {
            // Only files directly in the directory are deleted, and subfolders stay.
            if (!Directory.Exists(m_path))
                return;
            var files = Directory.GetFiles(m_path);
            foreach (var file in files)
                File.Delete(file);
        }

        public static void SaveFromCompressed(ExclusiveNativeBuffer buffer, string filename, bool doSaveDebugImages, bool useInspectionZoneEvaluation = true)
        {
            // The enabled check comes before the null check, so a null buffer throws only when
            // saving is on.
            if (!doSaveDebugImages) 
                return;
            if (buffer == null) 
                throw new ArgumentNullException("buffer");
            var bmp = buffer.AsGrayscaleToBitmap(false);
            if (useInspectionZoneEvaluation)
            {
                // The grayscale bitmap is wrapped in an Image so its locked pixel data can be
                // copied through the evaluation into a new bitmap, which then replaces bmp.
                var image = new Image(bmp, "temp");
                var data = image.Lock();
                var tmp = ConditionalCopy(data.Scan0, data.Stride, data.Width, data.Height, inspectionZonePixelEvaluation);
                image.Unlock(data);
                image.Dispose();
                bmp = tmp;
            }
            bmp.Save(filename, ImageFormat.Bmp);
            bmp.Dispose();
        }

        public void SaveFromImage(Image image, string filename)
        {
            if (image == null) return;
            SaveFromBitmap(image.Bitmap, filename);
        }

        public void SaveFromBitmap(Bitmap bmp, string filename)
        {
            if (!DoSave) return;
            bmp?.Save(Path.Combine(m_path, filename), ImageFormat.Bmp);
        }

        public void SaveFromWriteableBitmap(System.Windows.Media.Imaging.WriteableBitmap writeable, string filename)
        {
            if (!DoSave) return;
            ImageFileWriter.SaveWriteable(writeable, Path.Combine(m_path, filename));
        }

        public void SaveFromCompressedBuffer(ExclusiveNativeBuffer buffer, string filename, bool useInspectionZoneEvaluation = false) => 
            SaveFromCompressed(buffer, Path.Combine(m_path, filename), DoSave, useInspectionZoneEvaluation);

        public void SaveFromPointer(IntPtr scan0, int stride, int width, int height, string filename)
        {
            if (!DoSave) return;
            var tmp = ConditionalCopy(scan0, stride, width, height, inspectionZonePixelEvaluation);
            tmp.Save(Path.Combine(m_path, filename), ImageFormat.Bmp);
            tmp.Dispose();
        }

        public void SaveFromRegion(Region region, string filename)
        {
            if (!DoSave)
                return;
            var image = new Image(region, false, null, "fromRegion");
            SaveFromImage(image, filename);
            image.Dispose();
        }

        public void SaveFromBuffer(ExclusiveNativeBuffer buffer, string filename, bool asGray = false, bool useInspectionZoneEvaluation = false)
        {
            if (!DoSave) return;
            if (buffer == null) 
                throw new ArgumentNullException("buffer");
            Bitmap bmp = null;
            // The evaluation path takes precedence, so asGray is ignored whenever it is set.
            if (useInspectionZoneEvaluation)
                bmp = ConditionalCopy(buffer.MemoryPtr, buffer.Stride, buffer.ColumnsInUse, buffer.RowsInUse, inspectionZonePixelEvaluation);
            else
                bmp = asGray ? GrayScaleBufferToBitmap(buffer) : buffer.ToBitmap();
            bmp.Save(Path.Combine(m_path, filename), ImageFormat.Bmp);
            bmp.Dispose();
        }

        private static Bitmap ConditionalCopy(IntPtr sourceImagePointer, int stride, int width, int height, Action<IntPtr, IntPtr> action)
        {
            // The third Image argument is true when the stride exceeds the width by fewer than 4.
            // The returned bitmap goes to the caller, who disposes it after saving.
            var image = new Image(width, height, stride - width < 4, "conditionalCopyTarget", false);
            var data = image.Lock();
            var task = new ConditionalCopyTask {Evaluate = action};
            task.Run(sourceImagePointer, data.Scan0, stride, width, height);
            image.Unlock(data);
            return image.Bitmap;
        }

        private static Bitmap GrayScaleBufferToBitmap(ExclusiveNativeBuffer buffer)
        {
            var stride = buffer.Stride;
            var rows = buffer.RowsInUse;
            // The target is as wide as the stride, not the used columns, and each row is copied
            // across the full stride.
            var target = new Image(stride, rows, true, "temp", false);
            var task = new CopyImagePart {TargetImageSize = new System.Drawing.Size(stride, rows)};
            var data = target.Lock();
            task.Execute(buffer.MemoryPtr, data.Scan0, stride, stride, rows);
            target.Unlock(data);
            return target.Bitmap;
        }
    }
}
