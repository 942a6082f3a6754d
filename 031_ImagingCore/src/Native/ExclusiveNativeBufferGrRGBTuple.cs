using System;
using System.Drawing;

namespace Native
{
    /// <summary>Channel planes of one image: gray, a second gray plane (mGray) and red, green, blue; 4 bytes a pixel each.</summary>
    public class ExclusiveNativeBufferGrRGBTuple : IDisposable
    {
        public ExclusiveNativeBuffer Gray { get; }
        public ExclusiveNativeBuffer mGray { get; }
        public ExclusiveNativeBuffer R { get; }
        public ExclusiveNativeBuffer G { get; }
        public ExclusiveNativeBuffer B { get; }

        private ExclusiveNativeBuffer[] Planes => new[] { Gray, mGray, R, G, B };

        public ExclusiveNativeBufferGrRGBTuple(string name, int width, int height)
        {
            Gray = new ExclusiveNativeBuffer(name + ".Gray", width, height);
            mGray = new ExclusiveNativeBuffer(name + ".mGray", width, height);
            R = new ExclusiveNativeBuffer(name + ".R", width, height);
            G = new ExclusiveNativeBuffer(name + ".G", width, height);
            B = new ExclusiveNativeBuffer(name + ".B", width, height);
        }

        public int ColumnsInUse
        {
            get => Gray.ColumnsInUse;
            set { foreach (var p in Planes) p.ColumnsInUse = value; }
        }

        public int RowsInUse
        {
            get => Gray.RowsInUse;
            set { foreach (var p in Planes) p.RowsInUse = value; }
        }

        /// <summary>Copies <paramref name="rect"/> of every plane to the same place in <paramref name="dest"/>.</summary>
        public void CopyRectangle(ExclusiveNativeBufferGrRGBTuple dest, Rectangle rect)
        {
            var d = dest.Planes;
            var s = Planes;
            for (int i = 0; i < s.Length; i++)
                s[i].CopyRectangle(d[i], rect);
        }

        /// <summary>Copies every plane into <paramref name="dest"/>.</summary>
        public void Clone(ExclusiveNativeBufferGrRGBTuple dest)
        {
            var d = dest.Planes;
            var s = Planes;
            for (int i = 0; i < s.Length; i++)
                ExclusiveNativeBuffer.CloneData(s[i], d[i]);
        }

        public void SaveRGBBuffers(string directory, string redFile, string greenFile, string blueFile)
        {
            R.SaveBuffer(directory, redFile);
            G.SaveBuffer(directory, greenFile);
            B.SaveBuffer(directory, blueFile);
        }

        /// <summary>Saves each plane; <paramref name="fileFormat"/> gets the plane name for {0}.</summary>
        public void SaveMultichannelColorBuffers(string directory, string fileFormat)
        {
            Gray.SaveBuffer(directory, string.Format(fileFormat, "Gray"));
            mGray.SaveBuffer(directory, string.Format(fileFormat, "mGray"));
            SaveRGBBuffers(directory, string.Format(fileFormat, "R"), string.Format(fileFormat, "G"), string.Format(fileFormat, "B"));
        }

        public void Dispose()
        {
            foreach (var p in Planes)
                p.Dispose();
        }
    }

    /// <summary>Red, green and blue planes of one image, 4 bytes a pixel each.</summary>
    public class ExclusiveNativeBufferRGBTuple : IDisposable
    {
        public ExclusiveNativeBuffer R { get; }
        public ExclusiveNativeBuffer G { get; }
        public ExclusiveNativeBuffer B { get; }

        public ExclusiveNativeBufferRGBTuple(string name, int width, int height)
        {
            R = new ExclusiveNativeBuffer(name + ".R", width, height);
            G = new ExclusiveNativeBuffer(name + ".G", width, height);
            B = new ExclusiveNativeBuffer(name + ".B", width, height);
        }

        public ExclusiveNativeBufferRGBTuple(int id, int width, int height)
            : this(id.ToString(), width, height)
        {
        }

        public void Dispose()
        {
            R.Dispose();
            G.Dispose();
            B.Dispose();
        }
    }
}
