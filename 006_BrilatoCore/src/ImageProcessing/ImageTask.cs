/*
 * Base for operations on raw pixel memory: a subclass implements Execute, and callers go through
 * Run, which times the call and stores any exception in an ImageTaskResult instead of throwing.
 * The nullable Roi limits work to part of the image. Partition sets Roi to one cell of a grid so
 * several task instances can split an image. GetExecutionInfo turns Roi, or the whole image when
 * it is null, into an ExecutionInfo whose helpers compute start pointers for that region. Static
 * helpers cover stride rounding, chunked copy and fill, overlay blending and flood-fill
 * neighbours.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.ExceptionServices;

namespace Brilato.Core.ImageProcessing {

    public abstract class ImageTask {

        /// <summary>
        /// Wraps the region one execution covers; equality and hashing depend only on Roi.
        /// </summary>
        protected struct ExecutionInfo : IEquatable<ExecutionInfo> {

            public Rectangle Roi { get; set; }

            /// <summary>
            /// For 32-bit pixels it moves to the Roi's top row, then Roi.Left whole pixels along
            /// it.
            /// </summary>
            public unsafe int* GetStartPointer(int* scan0, int width) {
                return GetLinePointer(scan0, width) + Roi.Left;
            }
            public unsafe uint* GetStartPointer(uint* scan0, int width) => (uint*)GetStartPointer((int*)scan0, width);
            /// <summary>
            /// Here width is a pixel count, and each row is taken as width * 4 bytes, so rows must
            /// have no padding; the long cast keeps large offsets from overflowing int.
            /// </summary>
            public unsafe int* GetLinePointer(int* scan0, int width) {
                return (int*)((byte*)scan0 + (long)Roi.Top * width * 4);
            }

            /// <summary>
            /// For 8-bit images, stride is bytes per row, and Roi.Left is added in bytes, one per
            /// pixel.
            /// </summary>
            public unsafe byte* GetStartPointer(byte* scan0, int stride) {
                return GetLinePointer(scan0, stride) + Roi.Left;
            }
            public unsafe byte* GetLinePointer(byte* scan0, int stride) {
                return scan0 + (long)Roi.Top * stride;
            }

            public bool IsEntireImageRoi(int width, int height) {
                Rectangle currentRoi = Roi;
                return (currentRoi.X == 0 && currentRoi.Y == 0 && currentRoi.Width == width && currentRoi.Height == height);
            }
            /// <summary>
            /// Returns up to four strips of the image outside the Roi, or an empty list when the
            /// Roi covers it. The left and right strips span the full height and the top and bottom
            /// strips the full width, so corners are covered twice; e.g. Roi (2,2,6,6) in 10x10
            /// gives (0,0)-(2,10), (0,0)-(10,2), (8,0)-(10,10) and (0,8)-(10,10).
            /// </summary>
            public List<Rectangle> OuterRoiRectangles(int width, int height) {
                Rectangle currentRoi = Roi;
                List<Rectangle> outerBorders = new List<Rectangle>();
                if (currentRoi.Left > 0) {
                    outerBorders.Add(Rectangle.FromLTRB(0, 0, currentRoi.Left, height));
                }
                if (currentRoi.Top > 0) {
                    outerBorders.Add(Rectangle.FromLTRB(0, 0, width, currentRoi.Top));
                }
                if (currentRoi.Right < width) {
                    outerBorders.Add(Rectangle.FromLTRB(currentRoi.Right, 0, width, height));
                }
                if (currentRoi.Bottom < height) {
                    outerBorders.Add(Rectangle.FromLTRB(0, currentRoi.Bottom, width, height));
                }
                return outerBorders;
            }
            public ExecutionInfo(Rectangle roi) {
                Roi = roi;
            }

            public override bool Equals(object obj) {
                return Equals((ExecutionInfo)obj);
            }
            public override int GetHashCode() {
                return HashCode.Combine<Rectangle>(Roi);
            }
            public static bool operator ==(ExecutionInfo left, ExecutionInfo right) {
                return left.Equals(right);
            }
            public static bool operator !=(ExecutionInfo left, ExecutionInfo right) {
                return !(left == right);
            }
            public bool Equals(ExecutionInfo other) {
                return Roi == other.Roi;
            }
        }

        public virtual bool ChangesSourceImage => false;
        /// <summary>
        /// Null means the whole image; Partition writes it and GetExecutionInfo reads it.
        /// </summary>
        public virtual Rectangle? Roi { get; set; } = null;
        public virtual string Name => GetType().Name;

        /// <summary>
        /// Run passes its columnsInUse argument here as stride.
        /// </summary>
        public abstract void Execute(IntPtr sourceImagePointer,
                                     IntPtr targetImagePointer,
                                     int stride,
                                     int width,
                                     int height);

        /// <summary>
        /// Rounds width up to the next multiple of 4: 10 gives 12, 12 stays 12, and 0 stays 0.
        /// </summary>
        static public int GetStrideGrayFromWidth(int width) {
            int localStride = width;

            while ((localStride & 3) != 0) {
                localStride++;
            }
            return localStride;
        }

        static public double GetEuclideanDistance(Point one, Point other) {
            double dx = Math.Abs(one.X - other.X);
            double dy = Math.Abs(one.Y - other.Y);

            return Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
        }

        /// <summary>
        /// Returns a square of half-size roiSize around p, clipped to border, that includes its
        /// last pixel; e.g. p (8,5), roiSize 3 and border (0,0,10,10) give left 5, top 2, right
        /// min(9,11)=9 and bottom 8, which is FromLTRB(5,2,10,9).
        /// </summary>
        static public Rectangle GetValidRectangle(Point p, int roiSize, Rectangle border) {
            int left = Math.Max(border.Left, p.X - roiSize);
            int top = Math.Max(border.Top, p.Y - roiSize);
            int right = Math.Min(border.Width - 1, p.X + roiSize);
            int bottom = Math.Min(border.Height - 1, p.Y + roiSize);

            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        /// <summary>
        /// memcpy takes an int length, so the copy runs in chunks of at most Int32.MaxValue bytes;
        /// e.g. Int32.MaxValue + 10 bytes are one full chunk, then both pointers advance and the
        /// last 10 bytes follow.
        /// </summary>
        static public void CopyImageData(IntPtr sourceImagePointer, IntPtr targetImagePointer, long numberOfBytesToCopy) {
            WinApi.memcpy(targetImagePointer, sourceImagePointer, (int)Math.Min(numberOfBytesToCopy, Int32.MaxValue));

            while (numberOfBytesToCopy > Int32.MaxValue) {
                numberOfBytesToCopy -= Int32.MaxValue;
                sourceImagePointer += Int32.MaxValue;
                targetImagePointer += Int32.MaxValue;
                WinApi.memcpy(targetImagePointer, sourceImagePointer, (int)Math.Min(numberOfBytesToCopy, Int32.MaxValue));
            }
        }
        /// <summary>
        /// Uses the same chunking as CopyImageData, setting each byte to grayValue.
        /// </summary>
        static public void FillImageData(IntPtr targetImagePointer, int grayValue, long numberOfBytesToFill) {
            WinApi.memset(targetImagePointer, grayValue, (int)Math.Min(numberOfBytesToFill, Int32.MaxValue));

            while (numberOfBytesToFill > Int32.MaxValue) {
                numberOfBytesToFill -= Int32.MaxValue;
                targetImagePointer += Int32.MaxValue;
                WinApi.memset(targetImagePointer, grayValue, (int)Math.Min(numberOfBytesToFill, Int32.MaxValue));
            }
        }
        /// <summary>
        /// Fills a block line by line, stepping numberOfBytesPerLine between line starts, so bytes
        /// past numberOfBytesToFillPerLine in each line keep their values.
        /// </summary>
        static public void FillImageData(IntPtr startPointer, int grayValue, int numberOfBytesPerLine, int numberOfLinesToFill, int numberOfBytesToFillPerLine) {
            for (int y = 0; y < numberOfLinesToFill; y++) {
                FillImageData(startPointer, grayValue, numberOfBytesToFillPerLine);
                startPointer += numberOfBytesPerLine;
            }
        }

        /// <summary>
        /// Computes overlayColor * opaqueness + grayValue * transparency, clamped to 0..255 before
        /// the cast; e.g. 200 and 100 at 0.5 each give 150.
        /// </summary>
        static public byte CalculateOverlayPixel(byte overlayColor, byte grayValue, double opaqueness, double transparency) {
            return (byte)Math.Max(0, Math.Min(255, overlayColor * opaqueness + grayValue * transparency));
        }

        /// <summary>
        /// Blends R, G and B separately and returns alpha 255; the alpha of both inputs is ignored.
        /// </summary>
        static public Color CalculateOverlayPixel(Color background, Color overlay, double opaqueness, double transparency) {
            return Color.FromArgb(255, CalculateOverlayPixel(overlay.R, background.R, opaqueness, transparency), CalculateOverlayPixel(overlay.G, background.G, opaqueness, transparency), CalculateOverlayPixel(overlay.B, background.B, opaqueness, transparency));
        }

        /// <summary>
        /// Swaps two pointers.
        /// </summary>
        /// <param name="p1">First pointer.</param>
        /// <param name="p2">Second pointer.</param>
        static public void SwapPointers(ref IntPtr p1, ref IntPtr p2) {
            IntPtr tmp = p1;
            p1 = p2;
            p2 = tmp;
        }

        /// <summary>
        /// A failure inside Execute is stored on the result instead of thrown. Processing time is
        /// added only when Execute returns, so a failed result has zero ProcessingTime.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public virtual ImageTaskResult Run(IntPtr sourceImagePointer,
                                           IntPtr targetImagePointer,
                                           int columnsInUse,
                                           int width,
                                           int height) {
            ImageTaskResult result = new ImageTaskResult(Name);

            Stopwatch sw = new Stopwatch();
            try {
                sw.Start();
                Execute(sourceImagePointer, targetImagePointer, columnsInUse, width, height);
                sw.Stop();
                result.AddProcessingTime(sw.Elapsed);
            } catch (System.Exception exc) {
                result.Exception = exc;
            }
            return result;
        }

        public enum ColorToGrayConversionMode {
            Average,
            Median,
            Minimum,
            Maximum,
            Perceptive,
            Binary,
            Red,
            Green,
            Blue,
        }

        /// <summary>
        /// Being static, one handler set here is shared by every task; it is null until assigned.
        /// </summary>
        static public Action<string, IntPtr, int, int, int> WriteDebugImageAction { get; set; }
        /// <summary>
        /// Partitions the roi, or image, into a grid of pieces.
        /// </summary>
        /// <param name="index">Linear index of this task piece. Must be inside number of horizontals times verticals.</param>
        /// <param name="numberOfHorizontalTasks">Number of columns in the grid to split the piece into.</param>
        /// <param name="numberOfVerticalTasks">Number of rows in the grid to split the piece into.</param>
        /// <param name="imageWidth">Width of the image to divide up.</param>
        /// <param name="imageHeight">Height of the image to divide up.</param>
        /// <param name="roi">Roi of the image to deivide up.</param>
        public void Partition(int index, int numberOfHorizontalTasks, int numberOfVerticalTasks, int imageWidth, int imageHeight, Rectangle? roi = null) {
            if (roi == null) {
                roi = new Rectangle(0, 0, imageWidth, imageHeight);
            }
            // Pieces are numbered row by row: index 4 with 3 columns is row 1, column 1.
            int rowIndex = index / numberOfHorizontalTasks;
            int columnIndex = index % numberOfHorizontalTasks;

            // Rounding up makes the cells full size except at the roi's far edges; e.g. a 10x7 roi
            // in 3x2 pieces gives 4x4 cells, and index 4 yields (4,4)-(8,7), clipped at the
            // bottom.
            int partitionWidth = (int)Math.Ceiling(roi.Value.Width / (double)numberOfHorizontalTasks);
            int partitionHeight = (int)Math.Ceiling(roi.Value.Height / (double)numberOfVerticalTasks);

            int left = roi.Value.Left + columnIndex * partitionWidth;
            int top = roi.Value.Top + rowIndex * partitionHeight;
            // Clipping to the roi trims the last cells, and with many pieces a trailing one can
            // have no area.
            int right = Math.Min(roi.Value.Right, left + partitionWidth);
            int bottom = Math.Min(roi.Value.Bottom, top + partitionHeight);
            // This overwrites the instance's Roi, so each piece run at the same time needs its own
            // task instance.
            Roi = Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Reads Roi once for the execution and falls back to the full image when it is null.
        /// </summary>
        protected ExecutionInfo GetExecutionInfo(int imageWidth, int imageHeight) {
            return new ExecutionInfo(Roi != null ? Roi.Value : new Rectangle(0, 0, imageWidth, imageHeight));
        }

        /// <summary>
        /// Packs each color as its ToArgb value, with alpha in the top byte; an empty list gives an
        /// empty array.
        /// </summary>
        protected static uint[] UintsFromColorList(List<Color> colorList) {
            if (colorList == null) {
                throw new ArgumentNullException("colorList");
            }

            int numberOfColors = colorList.Count;
            uint[] colors = new uint[numberOfColors];
            for (int i = 0; i < numberOfColors; i++) {
                colors[i] = (uint)colorList[i].ToArgb();
            }

            return colors;
        }

        /// <summary>
        /// Pushes the in-bounds 4-connected neighbours, up to four, without checking whether they
        /// were visited before.
        /// </summary>
        protected static void AddValidNeighboursToStack(Stack stack, Point p, int width, int height) {
            if (p.X > 0) stack.Push(new Point(p.X - 1, p.Y));
            if (p.X < width - 1) stack.Push(new Point(p.X + 1, p.Y));
            if (p.Y > 0) stack.Push(new Point(p.X, p.Y - 1));
            if (p.Y < height - 1) stack.Push(new Point(p.X, p.Y + 1));
        }
    }
}
