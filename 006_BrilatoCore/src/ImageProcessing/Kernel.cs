/*
 * A square byte window of size x size values, stored row by row. The Fill methods copy the
 * neighbourhood around a center pixel pointer into it. Positions outside the image or a roi are
 * either mirrored or set to a fixed color. Binary use treats 0x00 as foreground and 0xFF as
 * background, as the foreground and background fills, FillCircular and GetCoordinateInfo show.
 * Erode, Dilate, Intersect and ErodeDilate combine two kernels position by position. CurrentData
 * exposes the values through a pointer, taken from either an external buffer or the pinned
 * internal array.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Brilato.Core.ImageProcessing {
    public class Kernel {

        private int size;
        /// <summary>
        /// Stored row by row: value (x, y) is at x + y * size.
        /// </summary>
        private byte[] data;
        /// <summary>
        /// The array is pinned on the first CurrentData read that has no external data, and freed
        /// only in the finalizer.
        /// </summary>
        private GCHandle dataHandle;
        public Kernel(int size) {
            this.size = size;
            this.data = new byte[size * size];
        }
        /// <summary>
        /// The side is the square root of the length, rounded down; a 10-byte array gives size 3,
        /// while data keeps all 10 bytes.
        /// </summary>
        public Kernel(byte[] data) {
            this.size = (int)Math.Sqrt(data.Length);
            this.data = data;
        }

        public byte[] GetData() {
            return data;
        }

        /// <summary>
        /// A non-zero StartPointer makes CurrentData return this instead of the internal array;
        /// CheckColorConsideringBoundary(byte) and GetHistogram read it directly.
        /// </summary>
        public DataInfo ExternalData { get; set; }

        public DataInfo CurrentData {
            get {
                if (ExternalData.StartPointer != IntPtr.Zero) {
                    return ExternalData;
                }
                unsafe {
                    if (!dataHandle.IsAllocated) {
                        dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                    }
                    // Stride equals size because the array has no row padding.
                    return new DataInfo() { StartPointer = dataHandle.AddrOfPinnedObject(), Stride = size };
                }
            }
        }

        ~Kernel() {
            if (dataHandle.IsAllocated) {
                dataHandle.Free();
            }
        }

        public int Size { get { return size; } }
        /// <summary>
        /// Integer half size: 5 gives 2, and an even size 4 also gives 2, so that window spans
        /// offsets -2..1.
        /// </summary>
        public int Radius { get { return size / 2; } }
        public byte GetAt(int x, int y) { return data[x + y * size]; }
        public void SetAt(int x, int y, byte value) { data[x + y * size] = value; }
        public void IncrementAt(int x, int y) { data[x + y * size]++; }
        public void DecrementAt(int x, int y) { data[x + y * size]--; }
        public void Fill(byte value) {
            for (int i = 0; i < data.Length; i++) {
                data[i] = value;
            }
        }

        /// <summary>
        /// Copies offsets -Radius..size-1-Radius around centerPixel, stepping stride per row and
        /// byteOffset per pixel. There are no bounds checks, so the whole window must lie inside
        /// the buffer.
        /// </summary>
        public unsafe void FillFromImage(System.IntPtr centerPixel, int stride, int byteOffset) {
            byte[] data = GetData();
            int radius = Radius;

            byte* sourceImagePointer = (byte*)centerPixel;
            for (int y = 0, nextY = -radius; y < size; y++, nextY++) {
                for (int x = 0, nextX = -radius; x < size; x++, nextX++) {
                    data[y * size + x] = sourceImagePointer[stride * nextY + byteOffset * nextX];
                }
            }
        }
        public unsafe void FillFromImageMirroredOnBoundary(System.IntPtr centerPixel, int stride, int byteOffset, int centerX, int centerY, int imageWidth, int imageHeight) {
            byte[] data = GetData();
            int radius = Radius;

            byte* sourceImagePointer = (byte*)centerPixel;
            for (int y = 0, nextY = -radius; y < size; y++, nextY++) {
                int posY = nextY;
                // An out-of-image offset is reflected through the center, so centerY 0 with offset
                // -2 reads row +2; the image must reach Radius beyond the center on the other
                // side.
                if ((nextY + centerY) < 0 || (nextY + centerY) >= imageHeight) {
                    posY = -posY;
                }
                for (int x = 0, nextX = -radius; x < size; x++, nextX++) {
                    int posX = nextX;
                    if ((nextX + centerX) < 0 || (nextX + centerX) >= imageWidth) {
                        posX = -posX;
                    }
                    data[y * size + x] = sourceImagePointer[stride * posY + byteOffset * posX];
                }
            }
        }

        /// <summary>
        /// Background fills outside positions with 0xFF, and foreground fills them with 0x00.
        /// </summary>
        public void FillBackgroundOnBoundary(System.IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride, int imageWidth, int imageHeight) {
            FillColorOnBoundary(imageCenter, byteOffset, centerX, centerY, stride, imageWidth, imageHeight, 0xFF);
        }
        public void FillBackgroundOnBoundary(System.IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride, Rectangle roi) {
            FillColorOnBoundary(imageCenter, byteOffset, centerX, centerY, stride, roi, 0xFF);
        }
        public void FillForegroundOnBoundary(System.IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride, int imageWidth, int imageHeight) {
            FillColorOnBoundary(imageCenter, byteOffset, centerX, centerY, stride, imageWidth, imageHeight, 0x00);
        }
        /// <summary>
        /// Returns at the first pixel equal to color. StartPointer is taken as the window's first
        /// pixel, the Start and End values only give counts, and pixels are read one byte apart.
        /// </summary>
        public unsafe bool CheckColorConsideringBoundary(byte color) {
            DataInfo tmp = ExternalData;

            byte* ptr = (byte*)tmp.StartPointer;
            for (int y = tmp.StartY; y < tmp.EndY; ++y) {
                byte* linePtr = ptr;
                for (int x = tmp.StartX; x < tmp.EndX; ++x) {
                    if (*linePtr == color) {
                        return true;
                    }
                    linePtr++;
                }
                ptr += tmp.Stride;
            }
            return false;
        }
        /// <summary>
        /// Only tests, like FillColorOnBoundary: positions outside the image are skipped and never
        /// match.
        /// </summary>
        public unsafe bool CheckColorConsideringBoundary(System.IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride, int imageWidth, int imageHeight, byte color) {
            int radius = Radius;
            byte* sourceImagePointer = (byte*)imageCenter;

            for (int y = 0, nextY = -radius; y < size; y++, nextY++) {
                int posY = nextY;
                int nextPosY = nextY + centerY;
                for (int x = 0, nextX = -radius; x < size; x++, nextX++) {
                    int posX = nextX;
                    int nextPosX = nextX + centerX;
                    if (nextPosY < 0 || nextPosY >= imageHeight || nextPosX < 0 || nextPosX >= imageWidth) {
                        continue;
                    }
                    if (sourceImagePointer[stride * posY + byteOffset * posX] == color) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Outside positions get color; inside ones get the pixel at the same offset from
        /// imageCenter.
        /// </summary>
        public unsafe void FillColorOnBoundary(System.IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride, int imageWidth, int imageHeight, byte color) {
            int radius = Radius;
            byte* sourceImagePointer = (byte*)imageCenter;

            for (int y = 0, nextY = -radius; y < size; y++, nextY++) {
                int posY = nextY;
                int nextPosY = nextY + centerY;
                for (int x = 0, nextX = -radius; x < size; x++, nextX++) {
                    int posX = nextX;
                    int nextPosX = nextX + centerX;
                    if (nextPosY < 0 || nextPosY >= imageHeight || nextPosX < 0 || nextPosX >= imageWidth) {
                        data[y * size + x] = color;
                    } else {
                        data[y * size + x] = sourceImagePointer[stride * posY + byteOffset * posX];
                    }
                }
            }
        }
        public unsafe void FillColorOnBoundary(System.IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride, Rectangle roi, byte color) {
            int radius = Radius;
            byte* sourceImagePointer = (byte*)imageCenter;

            for (int y = 0, nextY = -radius; y < size; y++, nextY++) {
                int posY = nextY;
                int nextPosY = nextY + centerY;
                // Rows outside the roi are filled with color, as are columns outside it.
                if (nextPosY < roi.Top || nextPosY >= roi.Bottom) {
                    for (int x = 0; x < size; x++) {
                        data[y * size + x] = color;
                    }
                    continue;
                }
                for (int x = 0, nextX = -radius; x < size; x++, nextX++) {
                    int posX = nextX;
                    int nextPosX = nextX + centerX;
                    if (nextPosX < roi.Left || nextPosX >= roi.Right) {
                        data[y * size + x] = color;
                    } else {
                        data[y * size + x] = sourceImagePointer[stride * posY + byteOffset * posX];
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the same way as FillFromImageMirroredOnBoundary, with the center pointer given
        /// first.
        /// </summary>
        public unsafe void FillMirroredOnBoundary(System.IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride, int imageWidth, int imageHeight) {
            int radius = Radius;
            byte* sourceImagePointer = (byte*)imageCenter;

            for (int y = 0, nextY = -radius; y < size; y++, nextY++) {
                int posY = nextY;
                if ((nextY + centerY) < 0 || (nextY + centerY) >= imageHeight) {
                    posY = -posY;
                }
                for (int x = 0, nextX = -radius; x < size; x++, nextX++) {
                    int posX = nextX;
                    if ((nextX + centerX) < 0 || (nextX + centerX) >= imageWidth) {
                        posX = -posX;
                    }
                    data[y * size + x] = sourceImagePointer[stride * posY + byteOffset * posX];
                }
            }
        }
        /// <summary>
        /// Sets this kernel to 255 wherever the other kernel holds 0, leaving the rest unchanged;
        /// the other kernel needs at least as many values.
        /// </summary>
        public void Intersect(Kernel intersectionKernel) {
            byte[] intersectionData = intersectionKernel.data;
            for (int i = 0; i < data.Length; i++) {
                if (intersectionData[i] == 0) {
                    data[i] = 255;
                }
            }
        }

        /// <summary>
        /// Takes a bitwise AND per position: 0x00 in either kernel wins, while 0xFF in the element
        /// keeps this kernel's value.
        /// </summary>
        public void Dilate(Kernel structuringElement) {
            byte[] structuringElementKernel = structuringElement.data;
            for (int i = 0; i < data.Length; i++) {
                data[i] = (byte)(data[i] & structuringElementKernel[i]);
            }
        }

        /// <summary>
        /// Returns grayValue as soon as a position holds grayValue here and 0 in the element,
        /// otherwise inverse; neither kernel is changed.
        /// </summary>
        public byte ErodeDilate(Kernel structuringElement, byte grayValue, byte inverse) {
            byte[] structuringElementKernel = structuringElement.data;
            for (int i = 0; i < data.Length; i++) {
                if (data[i] == grayValue && structuringElementKernel[i] == 0) {
                    return grayValue;
                }
            }
            return inverse;
        }

        /// <summary>
        /// Takes a bitwise OR per position: 0xFF in the element forces 0xFF, while 0x00 keeps this
        /// kernel's value.
        /// </summary>
        public void Erode(Kernel structuringElement) {
            byte[] structuringElementKernel = structuringElement.data;
            for (int i = 0; i < data.Length; i++) {
                data[i] = (byte)(data[i] | structuringElementKernel[i]);
            }
        }

        /// <summary>
        /// Sets positions within Radius of the center to 0x00 and the rest to 0xFF; for size 5 the
        /// corners (distance 2.83) are 0xFF and the edge midpoints (distance 2) are 0x00.
        /// </summary>
        public void FillCircular() {
            double radius = Radius;
            double center = radius;
            int size = Size;
            byte[] data = GetData();

            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    double dist = Math.Sqrt(Math.Pow((center - x), 2) + Math.Pow((center - y), 2));
                    int index = y * size + x;
                    data[index] = (byte)((dist > radius) ? 0xFF : 0x00);
                }
            }
        }
        /// <summary>
        /// D3 pads values to three digits, so 7 becomes 007, and separators go only between values.
        /// </summary>
        public void ToCsvFile(string filename, bool doFormatNumbers = true, string separator = ";") {
            StreamWriter streamWriter = File.CreateText(filename);
            for (int y = 0; y < size; y++) {
                StringBuilder line = new StringBuilder();
                for (int x = 0; x < size; x++) {
                    int position = y * size + x;
                    line.Append(doFormatNumbers ? string.Format("{0:D3}", data[position]) : string.Format("{0}", data[position].ToString()));
                    if (x < size - 1) {
                        line.Append(separator);
                    }
                }
                streamWriter.WriteLine(line);
            }
            streamWriter.Close();
        }
        /// <summary>
        /// Counts the 0x00 positions and their mean column and row; e.g. zeros at (1,0) and (3,2)
        /// give 2, with averages 2 and 1. With no zeros it returns 0 with both averages 0.
        /// </summary>
        public int GetCoordinateInfo(out double averageX, out double averageY) {
            int sumX = 0;
            int sumY = 0;
            int count = 0;

            for (int index = 0; index < data.Length; index++) {
                if (data[index] == 0) {
                    int x = index % size;
                    int y = index / size;

                    sumX += x;
                    sumY += y;
                    count++;
                }
            }
            averageX = averageY = 0;
            if (count == 0) {
                return 0;
            } else {
                averageX = (double)sumX / count;
                averageY = (double)sumY / count;
                return count;
            }
        }
        /// <summary>
        /// Reads ExternalData's pointer and stride, not the internal array, with size for both
        /// dimensions.
        /// </summary>
        public Histogram GetHistogram() {
            Histogram ret = new Histogram();
            ret.Calculate(ExternalData.StartPointer, ExternalData.Stride, size, size);
            return ret;
        }
        /// <summary>
        /// Raises ToOddOrZero's result to at least 1, or to at least 0 with allowZero, so negative
        /// input gives that minimum.
        /// </summary>
        public static int ToPositiveOddOrMinimum(int number, bool allowZero = false) {
            return Math.Max(allowZero ? 0 : 1, ToOddOrZero(number));
        }

        /// <summary>
        /// Clears the lowest bit and adds one away from zero: 4 and 5 give 5, 0 gives 1, and -4
        /// gives -5.
        /// </summary>
        public static int ToOddOrZero(int number) {
            if (number >= 0) {
                return (number >> 1 << 1) + 1;
            }
            return -((-number >> 1 << 1) + 1);
        }

        /// <summary>
        /// Gives the number of kernel positions before image index 0 for a window at center; e.g.
        /// center 1 with Radius 3 gives 2.
        /// </summary>
        public int ValidFirstExternalIndex(int center) {
            return Math.Abs(Math.Min(0, center - Radius));
        }
        /// <summary>
        /// Gives the exclusive end of the kernel positions inside an image of length extent; e.g.
        /// size 7, extent 10 and center 8 give 5, so positions 0..4 map to 5..9.
        /// </summary>
        public int ValidLastExternalIndex(int center, int extent) {
            return size - Math.Abs(Math.Min(0, extent - 1 - center - Radius));
        }
    }
}
