/*
 * Renders each character of a string once into its own locked GDI+ bitmap, then copies those
 * pixels into a WPF WriteableBitmap to draw text. nqCharBitmap measures and renders one string and
 * keeps its pixel data locked for its whole life. CharBitmaps builds one glyph per character and
 * draws or measures strings by looking each character up, skipping any that are not in its set.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows; //Int32Rect
using System.Windows.Media.Imaging;
using Size = System.Drawing.Size;
using FontStyle = System.Drawing.FontStyle;

namespace Brilato.Core
{
	public class nqCharBitmap
	{
		public readonly SizeF SizeF;
		public readonly Size Size;
		public readonly Int32Rect Int32Rect;

		private readonly Bitmap bitmap; // kept alive so the locked pixel data stays valid
		private readonly BitmapData bmpData;
		public readonly int DataSize;
		public IntPtr DataPtr
		{
			get { return bmpData.Scan0; }
		}

    public int Stride
    {
      get { return bmpData.Stride; }
    }

		#region .ctor

		/// <summary>
		/// The layout width of 1,000,000 keeps the text from wrapping, and the measured size is
		/// rounded up to whole pixels.
		/// </summary>
		public nqCharBitmap(string str, Font f)
		{
			using (Graphics g0 = Graphics.FromHwnd(IntPtr.Zero))
			{
				StringFormat sf = StringFormat.GenericTypographic;
				sf.FormatFlags =
					StringFormatFlags.FitBlackBox |
					StringFormatFlags.MeasureTrailingSpaces |
					StringFormatFlags.NoClip;

				SizeF = g0.MeasureString(str, f, 1000000, sf);
				Size = new Size((int)Math.Ceiling(SizeF.Width), (int)Math.Ceiling(SizeF.Height));

				Bitmap bmp = new Bitmap(Size.Width, Size.Height, g0);
				bitmap = bmp;
				{
          g0.Clear(Color.White);
          g0.FillRectangle(Brushes.Green, new Rectangle(0, 0, Size.Width, Size.Height));
					using (Graphics g = Graphics.FromImage(bmp))
					{
						g.DrawString(str, f, Brushes.Red, 0, 0, sf);
					}

					Int32Rect = new Int32Rect(0, 0, bmp.Width, bmp.Height);
					Rectangle lockRect = new Rectangle(0, 0, bmp.Width, bmp.Height);
					// The bits stay locked for the object's life so DataPtr and Stride stay usable
					// by WritePixels; DataSize assumes 4 bytes per pixel.
					bmpData = bmp.LockBits(lockRect, ImageLockMode.ReadOnly, bmp.PixelFormat);
					DataSize = bmpData.Width * bmpData.Height * (4);
				}
			}
		}

		#endregion
	}

	public class CharBitmaps
	{
		/// <summary>
		/// Chars[k] holds the glyph for Characters[k]; lookups use IndexOf, so a repeated character
		/// always resolves to its first glyph.
		/// </summary>
		public readonly nqCharBitmap[] Chars;
		private readonly string Characters;

		private CharBitmaps(string str, Font f)
		{
			if (str == null)
			{
				throw new ArgumentNullException(nameof(str));
			}

			int cnt = str.Length;
			Chars = new nqCharBitmap[cnt];
			for (int i = 0; i < cnt; i++)
			{
				Chars[i] = new nqCharBitmap(str[i].ToString(), f);
			}
			Characters = str;
		}

		public CharBitmaps(string str, string familyName, float emSize, FontStyle style)
		{
			if (str == null)
			{
				throw new ArgumentNullException(nameof(str));
			}

			// The font is disposed once all glyphs are rendered, since the bitmaps no longer need
			// it.
			using (Font f = new Font(familyName, emSize, style))
			{
				int cnt = str.Length;
				Chars = new nqCharBitmap[cnt];
				for (int i = 0; i < cnt; i++)
				{
					Chars[i] = new nqCharBitmap(str[i].ToString(), f);
				}
				Characters = str;
			}
		}

		/// <summary>
		/// Width is the sum of glyph widths and height the tallest glyph, so glyphs 8×14 and 9×15
		/// give 17×15; characters that are not in the set add nothing.
		/// </summary>
		public Size MeasureStringOnWriteableBitmap(string str)
		{
			if (str == null)
			{
				throw new ArgumentNullException(nameof(str));
			}

			int n = str.Length;
			Size size = new Size();
			for (int i = 0; i < n; i++)
			{
				char c = str[i];
				int j = Characters.IndexOf(c);
				if (j >= 0)
				{
					var bmp = Chars[j];
					size.Width += bmp.Size.Width;
					size.Height = Math.Max(size.Height, bmp.Size.Height);
				}
			}

			return size;
		}

		public void DrawStringOnWriteableBitmap(string str, WriteableBitmap wb, int x, int y)
		{
			if (str == null)
			{
				throw new ArgumentNullException(nameof(str));
			}

			if (wb == null)
			{
				throw new ArgumentNullException(nameof(wb));
			}

			int n = str.Length;
			for (int i = 0; i < n; i++)
			{
				char c = str[i];
				int j = Characters.IndexOf(c);
				if (j >= 0)
				{
					var bmp = Chars[j];
					wb.WritePixels(
						bmp.Int32Rect,
						bmp.DataPtr,
						bmp.DataSize,
						bmp.Stride,
						x, y);

					// Glyphs are placed left to right, each starting where the previous one's
					// width ended.
					x += bmp.Size.Width;
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////////

		public void DrawNumberOnWriteableBitmap(int n, WriteableBitmap wb, int x, int y)
		{
			// The text comes from ToString, so a minus sign is drawn only if that character is in
			// the set.
			string str = n.ToString();
			DrawStringOnWriteableBitmap(str, wb, x, y);
		}

		public void DrawNumberOnWriteableBitmap(long n, WriteableBitmap wb, int x, int y)
		{
			string str = n.ToString();
			DrawStringOnWriteableBitmap(str, wb, x, y);
		}
	}
}
