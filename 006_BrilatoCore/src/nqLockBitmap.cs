using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using NLog;
using Native;

namespace Brilato.Core
{
	/// <summary>
	/// Works on a managed copy of the pixels: edits go through GetPixel and SetPixel and reach the
	/// source only when UnlockBits copies them back.
	/// </summary>
	public class nqLockBitmap
	{
		private Bitmap bitmapSource = null;
		private ExclusiveNativeBuffer bufferSource = null;
		BitmapData bitmapData = null;
		private byte[] m_Pixels;
		private int m_Stride;
		private static Logger log = LogManager.GetCurrentClassLogger();
		public int Depth
		{
			get; private set;
		}
		public int Width
		{
			get; private set;
		}
		public int Height
		{
			get; private set;
		}

		IntPtr Iptr = IntPtr.Zero;

		public nqLockBitmap(Bitmap source)
	  {
			bitmapSource = source;
		}
		public nqLockBitmap(ExclusiveNativeBuffer source)
		{
			bufferSource = source;
	  }

		/// <summary>
		/// Lock bitmap data
		/// </summary>
		public void LockBits()
		{
			try
			{
				// Get width and height of bitmap
				if (bitmapSource != null)
				{
					Width = bitmapSource.Width;
					Height = bitmapSource.Height;

					// get total locked pixels count
					Depth = Image.GetPixelFormatSize(bitmapSource.PixelFormat);
					if (Depth != 8 && Depth != 24 && Depth != 32)
					{
						throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
					}
					Rectangle rect = new Rectangle(0, 0, Width, Height);
					// The bitmap stays locked until UnlockBits; calling LockBits twice without
					// unlocking fails on the second lock.
					bitmapData = bitmapSource.LockBits(rect, ImageLockMode.ReadWrite, bitmapSource.PixelFormat);
					Iptr = bitmapData.Scan0;
				}
				else
				{
					Width = bufferSource.Width;
					Height = bufferSource.Height;

					// get total locked pixels count
					Depth = bufferSource.BytesPerPixel * 8;
					if (Depth != 8 && Depth != 24 && Depth != 32)
					{
						throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
					}
					Iptr = bufferSource.MemoryPtr;
				}

				// Copy size uses the source's row stride, padding included.
				int pixels = Width * Height;
				int bitsNeeded = Depth / 8;
				m_Stride = bitmapSource != null ? bitmapData.Stride : bufferSource.Stride;

				// Create byte array to copy pixel values
				m_Pixels = new byte[m_Stride * Height];
				Marshal.Copy(Iptr, m_Pixels, 0, m_Pixels.Length);
			}
			catch (Exception ex)
			{
				log.Error(ex, "Bit Locking Error");
				throw;
			}
		}

		/// <summary>
		/// Unlock bitmap data
		/// </summary>
		public void UnlockBits()
		{
			try
			{
				// Copy data from byte array to pointer
				Marshal.Copy(m_Pixels, 0, Iptr, m_Pixels.Length);

				// Unlock locked bits
				if (bitmapSource != null)
					bitmapSource.UnlockBits(bitmapData);
			}
			catch (Exception ex)
			{
				log.Error(ex, "Bit Unlocking Error");
				throw;
			}
		}

		public Color GetPixel(int x, int y)
		{
			Color clr = Color.Empty;

			// Get color components count
			int cCount = (Depth / 8);

			// Get start index of the specified pixel
			int i = (y * m_Stride) + x * cCount;

			// Only the end of the array is checked; a negative or out-of-row x can still land on
			// another pixel or throw from the array.
			if (i > m_Pixels.Length - cCount)
				throw new IndexOutOfRangeException();

            // Pixels are stored as B, G, R(, A) in byte order.
            if (Depth == 32) // For 32 bpp get Red, Green, Blue and Alpha
			{
				byte b = m_Pixels[i];
				byte g = m_Pixels[i + 1];
				byte r = m_Pixels[i + 2];
				byte a = m_Pixels[i + 3]; // a
				clr = Color.FromArgb(a, r, g, b);
			}
			if (Depth == 24) // For 24 bpp get Red, Green and Blue
			{
				byte b = m_Pixels[i];
				byte g = m_Pixels[i + 1];
				byte r = m_Pixels[i + 2];
				clr = Color.FromArgb(r, g, b);
			}
			if (Depth == 8)
			// For 8 bpp get color value (Red, Green and Blue values are the same)
			{
				byte c = m_Pixels[i];
				clr = Color.FromArgb(c, c, c);
			}
			return clr;
		}

		public void SetPixel(int x, int y, Color color)
		{
			// Get color components count
			int cCount = Depth / 8;

			// Get start index of the specified pixel
			int i = (y * m_Stride) + x * cCount;

            if (Depth == 32) // For 32 bpp set Red, Green, Blue and Alpha
			{
				m_Pixels[i] = color.B;
				m_Pixels[i + 1] = color.G;
				m_Pixels[i + 2] = color.R;
				m_Pixels[i + 3] = color.A;
			}
			if (Depth == 24) // For 24 bpp set Red, Green and Blue
			{
				m_Pixels[i] = color.B;
				m_Pixels[i + 1] = color.G;
				m_Pixels[i + 2] = color.R;
			}
			if (Depth == 8)
			// For 8 bpp set color value (Red, Green and Blue values are the same)
			{
				// Only the blue component is written at 8 bpp, so a non-gray colour loses its red
				// and green.
				m_Pixels[i] = color.B;
			}
		}
	}
}
