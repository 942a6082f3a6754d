// Stand-in for the Emgu CV wrapper of OpenCV (not served here): the matrix type, enums and small
// structures that the text and texture inspections use. Own managed code over the pixel memory;
// no OpenCV library is loaded. Only the members those callers use.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>A 2-D image matrix: rows of pixels of 1..4 channels at a given depth.
    /// Either owns its memory, wraps foreign memory (step may be negative) or views a rectangle of a parent.</summary>
    public sealed unsafe class Mat : IDisposable
    {
        private IntPtr m_owned;
        private Mat m_parent;

        public Mat()
        {
        }

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            Create(rows, cols, type, channels);
        }

        public Mat(int rows, int cols, DepthType type, int channels, IntPtr data, int step)
        {
            Height = rows;
            Width = cols;
            Depth = type;
            NumberOfChannels = channels;
            DataPointer = data;
            Step = step;
        }

        public Mat(Mat mat, Rectangle roi)
        {
            // The view does not keep the parent's memory alive: disposing the parent frees the
            // memory while the view still points into it. The rectangle is also not checked
            // against the parent. In OpenCV, the shared data is reference-counted, and a rectangle
            // reaching outside the parent throws.
            m_parent = mat;
            Height = roi.Height;
            Width = roi.Width;
            Depth = mat.Depth;
            NumberOfChannels = mat.NumberOfChannels;
            Step = mat.Step;
            DataPointer = mat.DataPointer + roi.Y * mat.Step + roi.X * mat.ElementSize;
        }

        public IntPtr DataPointer { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Rows => Height;
        public int Cols => Width;
        public int Step { get; private set; }
        public int NumberOfChannels { get; private set; }
        public DepthType Depth { get; private set; }
        public bool IsEmpty => DataPointer == IntPtr.Zero;
        public Size Size => new Size(Width, Height);

        internal int ElementSize => NumberOfChannels * DepthSize(Depth);

        internal static int DepthSize(DepthType depth)
        {
            switch (depth)
            {
                case DepthType.Cv16S: return 2;
                case DepthType.Cv32S:
                case DepthType.Cv32F: return 4;
                case DepthType.Cv64F: return 8;
                // Cv8S and Cv16U also fall here and count as one byte, so Get and Set treat them
                // as unsigned bytes clamped to 0..255. In OpenCV, Cv8S is a signed byte
                // (-128..127) and Cv16U takes two bytes (0..65535).
                default: return 1;
            }
        }

        /// <summary>Makes this matrix the given shape; keeps the memory (also foreign memory) when it already is.</summary>
        internal void Create(int rows, int cols, DepthType depth, int channels)
        {
            if (depth == DepthType.Default)
                depth = DepthType.Cv8U;
            if (!IsEmpty && rows == Height && cols == Width && depth == Depth && channels == NumberOfChannels)
                return;
            ReleaseMemory();
            Height = rows;
            Width = cols;
            Depth = depth;
            NumberOfChannels = channels;
            Step = cols * ElementSize;
            // A zero-sized shape still gets one byte here, so IsEmpty stays false for it. In
            // OpenCV, a matrix with no elements counts as empty.
            m_owned = Marshal.AllocHGlobal(Math.Max(1, rows * Step));
            DataPointer = m_owned;
        }

        internal byte* Row(int y) => (byte*)DataPointer + (long)y * Step;

        internal double Get(int y, int x, int c)
        {
            byte* p = Row(y);
            switch (Depth)
            {
                case DepthType.Cv16S: return ((short*)p)[x * NumberOfChannels + c];
                case DepthType.Cv32S: return ((int*)p)[x * NumberOfChannels + c];
                case DepthType.Cv32F: return ((float*)p)[x * NumberOfChannels + c];
                case DepthType.Cv64F: return ((double*)p)[x * NumberOfChannels + c];
                default: return p[x * NumberOfChannels + c];
            }
        }

        /// <summary>Writes with rounding and saturation to the depth, as OpenCV does.</summary>
        internal void Set(int y, int x, int c, double v)
        {
            byte* p = Row(y);
            int i = x * NumberOfChannels + c;
            switch (Depth)
            {
                case DepthType.Cv16S: ((short*)p)[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(v, MidpointRounding.ToEven))); break;
                case DepthType.Cv32S: ((int*)p)[i] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(v, MidpointRounding.ToEven))); break;
                case DepthType.Cv32F: ((float*)p)[i] = (float)v; break;
                case DepthType.Cv64F: ((double*)p)[i] = v; break;
                default: p[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(v, MidpointRounding.ToEven))); break;
            }
        }

        public void SetTo(MCvScalar value, Mat mask = null)
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    if (mask == null || mask.Get(y, x, 0) != 0)
                        for (int c = 0; c < NumberOfChannels; c++)
                            Set(y, x, c, value[c]);
        }

        public void CopyTo(Mat dst)
        {
            dst.Create(Height, Width, Depth, NumberOfChannels);
            int bytes = Width * ElementSize;
            for (int y = 0; y < Height; y++)
                Buffer.MemoryCopy(Row(y), dst.Row(y), bytes, bytes);
        }

        public Mat Clone()
        {
            Mat copy = new Mat();
            CopyTo(copy);
            return copy;
        }

        private void ReleaseMemory()
        {
            if (m_owned != IntPtr.Zero)
                Marshal.FreeHGlobal(m_owned);
            m_owned = IntPtr.Zero;
            DataPointer = IntPtr.Zero;
        }

        public void Dispose()
        {
            ReleaseMemory();
            m_parent = null;
            GC.SuppressFinalize(this);
        }

        ~Mat()
        {
            ReleaseMemory();
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Default = -1, Cv8U = 0, Cv8S = 1, Cv16U = 2, Cv16S = 3, Cv32S = 4, Cv32F = 5, Cv64F = 6 }

    public enum ColorConversion { Bgra2Gray = 10, Gray2Bgra = 9 }

    /// <summary>The stand-in never reads pixels outside the matrix it is given (as with Isolated);
    /// beyond its edges Reflect101 is used.</summary>
    [Flags]
    public enum BorderType { Constant = 0, Replicate = 1, Reflect = 2, Wrap = 3, Reflect101 = 4, Default = 4, Isolated = 16 }

    public enum ElementShape { Rectangle = 0 }

    public enum MorphOp { Erode = 0, Dilate = 1, Open = 2, Close = 3, Gradient = 4, Tophat = 5, Blackhat = 6 }

    public enum LineType { Filled = -1, EightConnected = 8, FourConnected = 4 }

    [Flags]
    public enum ThresholdType { Binary = 0, BinaryInv = 1, Otsu = 8 }

    public enum ReduceDimension { SingleRow = 0, SingleCol = 1 }

    public enum ReduceType { ReduceSum = 0, ReduceAvg = 1, ReduceMax = 2, ReduceMin = 3 }
}

namespace Emgu.CV.Structure
{
    /// <summary>Up to four channel values (blue, green, red, alpha for colour images).</summary>
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0; V1 = v1; V2 = v2; V3 = v3;
        }

        internal double this[int c] => c == 0 ? V0 : c == 1 ? V1 : c == 2 ? V2 : V3;
    }

    /// <summary>A detected key point.</summary>
    public struct MKeyPoint
    {
        public PointF Point;
        public float Size;
        public float Response;
    }
}

namespace Emgu.CV.Util
{
    using System.Collections.Generic;

    public class VectorOfPoint : IDisposable
    {
        internal readonly List<Point> Items = new List<Point>();
        public int Size => Items.Count;
        public Point this[int index] => Items[index];
        public Point[] ToArray() => Items.ToArray();
        public void Dispose() { }
    }

    public class VectorOfInt : IDisposable
    {
        internal readonly List<int> Items = new List<int>();
        public int Size => Items.Count;
        public int this[int index] => Items[index];
        public int[] ToArray() => Items.ToArray();
        public void Dispose() { }
    }
}
