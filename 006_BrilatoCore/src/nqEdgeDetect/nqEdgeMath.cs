/*
 * Finds, for a color image, the square window of fixed side where a local edge-contrast measure is
 * densest, and returns either a debug bitmap with that window drawn on it or the window's position
 * through out parameters. Each variant turns the image into a single gray channel, sometimes after
 * dilation or shrinking. It then scores every interior pixel by comparing it with its 3x3
 * neighbors through a base-2 logarithm table. It adds the scores into one total per column and one
 * per row. A sliding-window search over those totals picks the best start column and start row,
 * and the Draw* helpers outline the result. The *_double variants reuse buffers, tables and
 * weights supplied by the caller and write the sums into the caller's arrays, so repeated calls
 * need no new allocation.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ImageErosionDilation;
using TubeSpeedAlgorithms;
using Native;
using System.Linq;
using System;
using System.Diagnostics;
using System.Threading;

namespace nqEdgeDetect
{
	/// <summary>
	/// Stateless collection of static image routines; the only shared state is the constants below,
	/// which feed the shrink and dilation calls of the native-buffer variants.
	/// </summary>
	public class nqEdgeMath
	{
		#region DEBUG PRE PROCESSING
		/// <summary>
		/// Passed as the last argument of every fastShrinkNof8 call in this class, so changing it
		/// changes all three shrink-based measures together.
		/// </summary>
		const int logCrop = 2;
		/// <summary>
		/// Passed as the shrink argument, just before logCrop, in the same three fastShrinkNof8
		/// calls.
		/// </summary>
		const int logCropShrink = 1;
		const double logCropShrink_double = 1;



		/// <summary>
		/// Only MakeLogFromGrayscale2SSE_LogOfDiffOfDilate reads this field;
		/// MakeLogFromGrayscale2SSE declares a local of the same name and value, so editing this
		/// field does not reach that method.
		/// </summary>
		const int connectivityDilate = 24;
		#endregion DEBUG PRE PROCESSING

		/// <summary>
		/// Converts color to grayscale, target is bitmap with 0-255 brightness
		/// </summary>
		public static Bitmap MakeGrayscale3(Bitmap original)
		{
			//create a blank bitmap the same size as original
			Bitmap newBitmap = new Bitmap(original.Width, original.Height);

			//get a graphics object from the new image
			Graphics g = Graphics.FromImage(newBitmap);

			//create the grayscale ColorMatrix
			ColorMatrix colorMatrix = new ColorMatrix(new float[][]
				{
					new float[] {.33333f,  .33333f, .33333f, 0, 0},
					new float[] {.33333f,  .33333f, .33333f, 0, 0},
					new float[] {.33333f,  .33333f, .33333f, 0, 0},
					new float[] {       0,        0,        0, 1, 0},
					new float[] {       0,        0,        0, 0, 1}
				});

			////create the ImageAttributes object and set its color matrix
			ImageAttributes attributes = new ImageAttributes();
			// Each of the first three matrix rows sends a third of its input channel into every
			// output channel, so R, G and B all become the plain mean of the source channels while
			// alpha passes through unchanged; for example (30, 90, 180) becomes about (100, 100,
			// 100). Because the three outputs are equal, later code may read any one byte of a
			// pixel as its gray value.
			attributes.SetColorMatrix(colorMatrix);

			////draw the original image on the new image using the grayscale color matrix
			g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height), 0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);

			////dispose the Graphics object
			g.Dispose();

			// The result is a new bitmap with the default 32-bit ARGB format, which is what the
			// byte walkers below assume when they step 4 bytes per pixel.
			return newBitmap;
		}

		/// <summary>
		/// Redraws the image into a 32bpp RGB bitmap of the same size, so that every caller hands
		/// ExclusiveNativeBuffer.CreateFromBitmap a 4-byte-per-pixel layout whatever the source
		/// format was.
		/// </summary>
		public static Bitmap Make32Bpp(Bitmap original)
		{
			//create a blank bitmap the same size as original
			Bitmap newBitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppRgb);

			//get a graphics object from the new image
			Graphics g = Graphics.FromImage(newBitmap);

			////create the ImageAttributes object
			ImageAttributes attributes = new ImageAttributes();

			////draw the original image on the new image
			g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height), 0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);

			////dispose the Graphics object
			g.Dispose();

			return newBitmap;
		}


		/// <summary>
		/// Keeps only the green byte of each pixel and forces alpha, red and blue to 255, giving a
		/// green-tinted view of a grayscale image. It walks both bitmaps as uint per pixel, so
		/// original must have 4 bytes per pixel or the walk drifts across rows.
		/// </summary>
		public static Bitmap MakeLogFromGrayscale1(Bitmap original)
		{

			Rectangle r = new Rectangle(0, 0, original.Width, original.Height);
			Bitmap output = new Bitmap(original.Width, original.Height);
			// Both bitmaps are locked over the same rectangle; original must be at least as large
			// as output, which holds because output is created from original's size.
			BitmapData output_bits = output.LockBits(r, ImageLockMode.WriteOnly, output.PixelFormat);
			BitmapData original_bits = original.LockBits(r, ImageLockMode.ReadOnly, original.PixelFormat);

			unsafe
			{
				for (int y = 0; y < original.Height; y++)
				{
					// Each row is addressed from Scan0 plus Stride, because Stride can include
					// padding beyond Width * 4 bytes.
					uint* original_p = (uint*)(original_bits.Scan0 + original_bits.Stride * y);
					uint* output_p = (uint*)(output_bits.Scan0 + output_bits.Stride * y);
					for (int x = 0; x < original.Width; x++)
					{
						*output_p = *original_p | 0xffff00ff;
						// Read and write pointers advance together, one 32-bit pixel at a time; in
						// little-endian ARGB the mask 0xffff00ff sets bits 24-31 (alpha), 16-23
						// (red) and 0-7 (blue) and keeps bits 8-15 (green).
						output_p++;
						original_p++;
					}
				}

			}
			// Both locks must be released before the bitmaps are used again; output is returned
			// unlocked.
			original.UnlockBits(original_bits);
			output.UnlockBits(output_bits);

			return output;
		}
		/// <summary>
		/// Dilates the color image, converts the result to gray, scores each interior pixel by
		/// summing log-scaled differences to its eight neighbors, then finds the 256-pixel column
		/// band and row band with the largest score totals. It draws those bands in red and lime on
		/// aOriginal itself and returns that same object, so the caller's bitmap is changed.
		/// </summary>
		public static Bitmap MakeLogFromGrayscale2(Bitmap aOriginal, out double duration_ms)
		{
			// Timing starts before the dilation, so duration_ms covers the dilation, grayscale,
			// scoring and window search, but not the drawing at the end.
			long start = Stopwatch.GetTimestamp();

			// Dilation with size 3 on all three channels comes before the grayscale step; the edge
			// scores below are computed on this dilated copy, not on aOriginal.
			Bitmap workbitmap = ImageErosionDilation.ExtBitmap.DilateAndErodeFilter(aOriginal, 3, ImageErosionDilation.ExtBitmap.MorphologyType.Dilation, true, true, true);

			Bitmap original = MakeGrayscale3(workbitmap);
			Rectangle r = new Rectangle(0, 0, original.Width, original.Height);
			Bitmap output = new Bitmap(original.Width, original.Height);
			BitmapData output_bits = output.LockBits(r, ImageLockMode.ReadWrite, output.PixelFormat);
			BitmapData original_bits = original.LockBits(r, ImageLockMode.ReadOnly, original.PixelFormat);
			// lookup[d] = floor(log2 d) - 2, clamped at 0, with lookup[0] left at 0. For example d
			// = 3 gives 1 - 2 = -1, clamped to 0; d = 12 gives 3 - 2 = 1; d = 100 gives 6 - 2 = 4;
			// and d = 255 gives 7 - 2 = 5. Differences below 4 therefore add nothing, and each
			// neighbor adds at most 5.
			int[] lookup = new int[256];
			for (int i = 1; i < 256; ++i)
			{
				lookup[i] = (int)(Math.Log(i) / Math.Log(2)) - 2;
				if (lookup[i] < 0) lookup[i] = 0;
			}

			// xsums receives one total per column and ysums one per row; only the first Width - 2
			// and Height - 2 entries are filled, which is exactly what findMaxWindow reads when
			// given the same pads.
			int[] xsums = new int[original.Width];
			int[] ysums = new int[original.Height];

			int min = int.MaxValue;

			// A 3x3 neighborhood needs one pixel of margin on every side. The pointer offsets
			// below hard-code that single pixel (+4 bytes), so the four pads must stay at 1 unless
			// those offsets change too.
			int pad_left = 1;
			int pad_right = pad_left;
			int pad_bottom = pad_left;
			int pad_top = pad_left;

			unsafe
			{
				// Rows 1 to Height - 2 are visited, so the rows above and below (y - 1 and y + 1)
				// always exist.
				for (int y = pad_bottom; y < original.Height - pad_top; y++)
				{
					// Byte offset 2 inside a 4-byte pixel is the red byte in the BGRA memory order
					// of a 32-bit bitmap; with equal gray channels that is the gray value. The
					// extra + 4 skips column 0, so the walk starts at x = 1.
					byte* original_p0 = (byte*)(original_bits.Scan0 + original_bits.Stride * y) + 2 + 4;
					byte* original_p1 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y - 1)) + 2 + 4;
					byte* original_p2 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y + 1)) + 2 + 4;

					byte* original_p0Acc = original_p0;
					// Left and right neighbors sit one pixel, i.e. 4 bytes, either side of the
					// center pointer in each of the three rows.
					byte* original_p0AccLeft = original_p0 - 4;
					byte* original_p0AccRight = original_p0 + 4;

					byte* original_p1Acc = original_p1;
					byte* original_p1AccLeft = original_p1 - 4;
					byte* original_p1AccRight = original_p1 + 4;

					byte* original_p2Acc = original_p2;
					byte* original_p2AccLeft = original_p2 - 4;
					byte* original_p2AccRight = original_p2 + 4;

					// The output pixel written below holds add * 100 shifted left by 8 with alpha
					// forced to 255: add = 2 gives 200 in the green byte, while add = 3 gives 300,
					// which spills past the green byte into red.
					uint* output_p = (uint*)(output_bits.Scan0 + output_bits.Stride * y);
					// Columns 1 to Width - 2 are visited; xsums is indexed from 0, so column 1
					// goes to xsums[0].
					for (int x = pad_right; x < original.Width - pad_left; x++)
					{
						byte centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						// Byte differences lie in 0..255, so the absolute value is always a valid
						// lookup index. For example, a left neighbor of 200 and a center of 120
						// give d = 80, floor(log2 80) = 6, score 4.
						int mask1 = lookup[Math.Abs(*original_p0AccLeft - centre)];
						int mask2 = lookup[Math.Abs(*original_p0AccRight - centre)];
						int mask3 = lookup[Math.Abs(*original_p1Acc - centre)];
						int mask4 = lookup[Math.Abs(*original_p1AccLeft - centre)];
						int mask5 = lookup[Math.Abs(*original_p1AccRight - centre)];
						int mask6 = lookup[Math.Abs(*original_p2Acc - centre)];
						int mask7 = lookup[Math.Abs(*original_p2AccLeft - centre)];
						int mask8 = lookup[Math.Abs(*original_p2AccRight - centre)];

						// With eight neighbors each scoring 0 to 5, add lies in 0..40; a flat area
						// scores 0, and one sharp step edge can reach 40.
						int add = mask1 + mask2 + mask3 + mask4 + mask5 + mask6 + mask7 + mask8;

						if (min > add)
							min = add;

						// The same score is added to its column total and to its row total, so
						// each total is the sum of the scores along one interior column or row.
						xsums[x - pad_right] += add;
						ysums[y - pad_bottom] += add;

						*output_p = (uint)(add * 100 << 8 | 0xff000000);
						output_p++;

						original_p0Acc += 4;
						original_p0AccLeft += 4;
						original_p0AccRight += 4;

						original_p1Acc += 4;
						original_p1AccLeft += 4;
						original_p1AccRight += 4;

						original_p2Acc += 4;
						original_p2AccLeft += 4;
						original_p2AccRight += 4;
					}
				}
			}
			original.UnlockBits(original_bits);
			output.UnlockBits(output_bits);

			// The search window is fixed at 256 pixels, so the image must be at least 259 pixels
			// in each direction (256 plus two pads plus one) or findMaxWindow fails to allocate or
			// index its window array.
			int window = 256;
			// findMaxWindow returns a start relative to the first interior column; adding the pad
			// converts it back to an image column.
			int max_x_idx = findMaxWindow(xsums, window, aOriginal.Width, pad_right, pad_left) + pad_right;
			int max_y_idx = findMaxWindow(ysums, window, aOriginal.Height, pad_bottom, pad_top) + pad_bottom;


			long end = Stopwatch.GetTimestamp();
			// Stopwatch ticks are converted to milliseconds by dividing by Stopwatch.Frequency
			// (ticks per second) and multiplying by 1000.
			duration_ms = ((double)end - (double)start) / Stopwatch.Frequency * 1000;
			// DEBUG DRAW
			Bitmap b = aOriginal;
			// Red lines mark the left and right edges of the chosen column band and lime lines the
			// top and bottom of the chosen row band; output is used only for its size here.
			Graphics g = Graphics.FromImage(b);
			g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, output.Height);
			g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, output.Height);
			g.DrawLine(Pens.Lime, 0, max_y_idx, output.Width, max_y_idx);
			g.DrawLine(Pens.Lime, 0, max_y_idx + window, output.Width, max_y_idx + window);
			g.Dispose();
			return b;

		}

		/// <summary>
		/// Same scoring and window search as MakeLogFromGrayscale2, but the dilation runs per
		/// channel on native signed-byte buffers. The returned bitmap is the dilated grayscale copy
		/// with the bands drawn on it, so aOriginal is not modified.
		/// </summary>
		unsafe public static Bitmap MakeLogFromGrayscale2SSE(Bitmap aOriginal, out double duration_ms)
		{
			// The image is first normalized to 32bpp, then copied into a native buffer; the two
			// RGB buffer sets match aOriginal's size and serve as split-channel input and dilation
			// output.
			ExclusiveNativeBuffer inputNativeBufer = ExclusiveNativeBuffer.CreateFromBitmap(Make32Bpp(aOriginal));
			ExclusiveNativeBufferRGBTuple morphBuffers = new ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
			ExclusiveNativeBufferRGBTuple channelBuffer = new ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
			// Timing starts after the buffer allocations and the 32bpp copy, so those costs are
			// not part of duration_ms.
			long start = Stopwatch.GetTimestamp();

			// The BGRA buffer is split into separate R, G and B signed-byte planes, which the
			// dilation calls then read one at a time.
			nqAlgorithms.fastBGRASplitToBGRSignedByte(inputNativeBufer, channelBuffer);
			// This local hides the class constant of the same name; both are 24, but only this
			// value reaches the three calls below.
			int connectivityDilate = 24;
			nqAlgorithms.fastDilationSignedByte(channelBuffer.R, morphBuffers.R, connectivityDilate);
			nqAlgorithms.fastDilationSignedByte(channelBuffer.G, morphBuffers.G, connectivityDilate);
			nqAlgorithms.fastDilationSignedByte(channelBuffer.B, morphBuffers.B, connectivityDilate);

			// The dilated planes are joined back into a bitmap and converted to gray, so the byte
			// walk below again sees a 32-bit bitmap with equal channels and can read offset 2 as
			// the gray value.
			Bitmap original = MakeGrayscale3(ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsSignedByte(morphBuffers.R.ColumnsInUse, morphBuffers.R.RowsInUse, 0, morphBuffers.R, morphBuffers.G, morphBuffers.B));
			Rectangle r = new Rectangle(0, 0, original.Width, original.Height);
			Bitmap output = new Bitmap(original.Width, original.Height);
			BitmapData output_bits = output.LockBits(r, ImageLockMode.ReadWrite, output.PixelFormat);
			BitmapData original_bits = original.LockBits(r, ImageLockMode.ReadOnly, original.PixelFormat);
			int[] lookup = new int[256];
			for (int i = 1; i < 256; ++i)
			{
				lookup[i] = (int)(Math.Log(i) / Math.Log(2)) - 2;
				if (lookup[i] < 0) lookup[i] = 0;
			}

			int[] xsums = new int[original.Width];
			int[] ysums = new int[original.Height];

			int min = int.MaxValue;

			int pad_left = 1;
			int pad_right = pad_left;
			int pad_bottom = pad_left;
			int pad_top = pad_left;

			unsafe
			{
				for (int y = pad_bottom; y < original.Height - pad_top; y++)
				{
					// Same pointer layout as MakeLogFromGrayscale2: byte 2 of each pixel, one
					// pixel in from the left edge, one row above and one row below.
					byte* original_p0 = (byte*)(original_bits.Scan0 + original_bits.Stride * y) + 2 + 4;
					byte* original_p1 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y - 1)) + 2 + 4;
					byte* original_p2 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y + 1)) + 2 + 4;

					byte* original_p0Acc = original_p0;
					byte* original_p0AccLeft = original_p0 - 4;
					byte* original_p0AccRight = original_p0 + 4;

					byte* original_p1Acc = original_p1;
					byte* original_p1AccLeft = original_p1 - 4;
					byte* original_p1AccRight = original_p1 + 4;

					byte* original_p2Acc = original_p2;
					byte* original_p2AccLeft = original_p2 - 4;
					byte* original_p2AccRight = original_p2 + 4;

					uint* output_p = (uint*)(output_bits.Scan0 + output_bits.Stride * y);
					for (int x = pad_right; x < original.Width - pad_left; x++)
					{
						byte centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						int mask1 = lookup[Math.Abs(*original_p0AccLeft - centre)];
						int mask2 = lookup[Math.Abs(*original_p0AccRight - centre)];
						int mask3 = lookup[Math.Abs(*original_p1Acc - centre)];
						int mask4 = lookup[Math.Abs(*original_p1AccLeft - centre)];
						int mask5 = lookup[Math.Abs(*original_p1AccRight - centre)];
						int mask6 = lookup[Math.Abs(*original_p2Acc - centre)];
						int mask7 = lookup[Math.Abs(*original_p2AccLeft - centre)];
						int mask8 = lookup[Math.Abs(*original_p2AccRight - centre)];

						int add = mask1 + mask2 + mask3 + mask4 + mask5 + mask6 + mask7 + mask8;

						if (min > add)
							min = add;

						xsums[x - pad_right] += add;
						ysums[y - pad_bottom] += add;

						*output_p = (uint)(add * 100 << 8 | 0xff000000);
						output_p++;

						original_p0Acc += 4;
						original_p0AccLeft += 4;
						original_p0AccRight += 4;

						original_p1Acc += 4;
						original_p1AccLeft += 4;
						original_p1AccRight += 4;

						original_p2Acc += 4;
						original_p2AccLeft += 4;
						original_p2AccRight += 4;
					}
				}
			}
			original.UnlockBits(original_bits);
			output.UnlockBits(output_bits);

			// As above, the image must be at least 259 pixels each way for a 256-pixel window with
			// pads of 1.
			int window = 256;
			int max_x_idx = findMaxWindow(xsums, window, aOriginal.Width, pad_right, pad_left) + pad_right;
			int max_y_idx = findMaxWindow(ysums, window, aOriginal.Height, pad_bottom, pad_top) + pad_bottom;


			long end = Stopwatch.GetTimestamp();
			duration_ms = ((double)end - (double)start) / Stopwatch.Frequency * 1000;
			// DEBUG DRAW
			Bitmap b = original;
			// Drawing goes onto the grayscale copy, which is returned with the band lines on it.
			Graphics g = Graphics.FromImage(b);
			g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, output.Height);
			// The band's far edges use the literal 256, which equals window here; both must change
			// together.
			g.DrawLine(Pens.Red, max_x_idx + 256, 0, max_x_idx + 256, output.Height);
			g.DrawLine(Pens.Lime, 0, max_y_idx, output.Width, max_y_idx);
			g.DrawLine(Pens.Lime, 0, max_y_idx + 256, output.Width, max_y_idx + 256);
			g.Dispose();

			return b;

		}
		/// <summary>
		/// Scores a dilated grayscale image held as one Int32 per pixel, with caller-chosen pads,
		/// and returns per-column totals in ysums and per-row totals in xsums. It finds the best
		/// 256-wide band twice, once scanning forward and once scanning a reversed copy of the
		/// totals, and draws both on a bitmap built from the grayscale buffer. Every pad must be at
		/// least 1, because the loop reads the rows and columns next to the first and last visited
		/// pixel.
		/// </summary>
		unsafe public static Bitmap MakeLogFromGrayscale2SSE_LogOfDiffOfDilate(Bitmap aOriginal, int pad_left, int pad_right, int pad_top, int pad_bottom, out double duration_ms
			, out int[] ysums
			, out int[] xsums)
		{
			// All native buffers are sized from aOriginal, so every plane and the Int32 output
			// share one width and height.
			ExclusiveNativeBuffer inputNativeBufer = ExclusiveNativeBuffer.CreateFromBitmap(Make32Bpp(aOriginal));
			ExclusiveNativeBufferRGBTuple morphBuffers = new ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
			ExclusiveNativeBufferRGBTuple channelBuffers = new ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
			ExclusiveNativeBuffer channelBuffer3 = new ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height, false);
			ExclusiveNativeBuffer tempBuffer = new ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height, false);
			// Same table as the byte variants: floor(log2 d) - 2, clamped at 0, so d = 100 maps to
			// 4 and d = 3 to 0.
			int[] lookup = new int[256];
			for (int i = 1; i < 256; ++i)
			{
				lookup[i] = (int)(Math.Log(i) / Math.Log(2)) - 2;
				if (lookup[i] < 0) lookup[i] = 0;
			}

			// ysums gets one entry per interior column (size_x minus both side pads) and xsums one
			// entry per interior row, so each index below is shifted by the matching pad.
			int size_x = aOriginal.Width;
			int size_y = aOriginal.Height;
			ysums = new int[size_x - pad_left - pad_right];
			xsums = new int[size_y - pad_top - pad_bottom];

			// This Int32 buffer receives the combined grayscale and is what the scoring loop
			// reads.
			ExclusiveNativeBuffer outputNativeBuffer = new ExclusiveNativeBuffer(0, size_x, size_y, false);
			Rectangle r = new Rectangle(0, 0, size_x, size_y);
			Bitmap output = new Bitmap(size_x, size_y);
			BitmapData output_bits = output.LockBits(r, ImageLockMode.ReadWrite, output.PixelFormat);

			// Timing covers channel splitting, dilation, grayscale, scoring and both searches, and
			// excludes allocation and drawing.
			long start = Stopwatch.GetTimestamp();

			// Splitting must finish before dilation, since each dilation call reads one plane that
			// this call fills.
			nqAlgorithms.fastBGRASplitToBGRSignedByte(inputNativeBufer, channelBuffers);

			nqAlgorithms.fastDilationSignedByte(channelBuffers.R, morphBuffers.R, connectivityDilate);
			nqAlgorithms.fastDilationSignedByte(channelBuffers.G, morphBuffers.G, connectivityDilate);
			nqAlgorithms.fastDilationSignedByte(channelBuffers.B, morphBuffers.B, connectivityDilate);
			// R, G and B are combined into one Int32 gray value per pixel of outputNativeBuffer;
			// the loop assumes these values lie in 0..255, since their differences index the
			// 256-entry table.
			ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(outputNativeBuffer, morphBuffers.R.ColumnsInUse, morphBuffers.R.RowsInUse, 0, morphBuffers.R, morphBuffers.G, morphBuffers.B);

			// The buffer is locked while raw pointers into MemoryPtr are in use and unlocked right
			// after the loop.
			outputNativeBuffer.Lock();
			int min = int.MaxValue;

			unsafe
			{
				// Rows run from pad_top to Height - pad_bottom - 1; reading row y - 1 at the first
				// row needs pad_top >= 1, and row y + 1 at the last needs pad_bottom >= 1.
				for (int y = pad_top; y < outputNativeBuffer.Height - pad_bottom; y++)
				{
					// Int pointers step one element per pixel, so + pad_left moves straight to the
					// first visited column, and the Left and Right pointers are plain -1 and +1.
					int* output_p0 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * y) + pad_left;
					int* output_p1 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y - 1)) + pad_left;
					int* output_p2 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y + 1)) + pad_left;
					int* original_p0Acc = output_p0;
					int* original_p0AccLeft = output_p0 - 1;
					int* original_p0AccRight = output_p0 + 1;

					int* original_p1Acc = output_p1;
					int* original_p1AccLeft = output_p1 - 1;
					int* original_p1AccRight = output_p1 + 1;

					int* original_p2Acc = output_p2;
					int* original_p2AccLeft = output_p2 - 1;
					int* original_p2AccRight = output_p2 + 1;

					uint* output2_p = (uint*)(output_bits.Scan0 + output_bits.Stride * y);
					// Columns run from pad_left to Width - pad_right - 1; ysums[x - pad_left] puts
					// the first visited column at index 0.
					for (int x = pad_left; x < outputNativeBuffer.Width - pad_right; x++)
					{
						int centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						// This is the log of the difference: the absolute gray difference is
						// looked up, so a neighbor of 140 next to a center of 40 gives d = 100 and
						// a score of 4.
						int mask1 = lookup[Math.Abs(*original_p0AccLeft - centre)];
						int mask2 = lookup[Math.Abs(*original_p0AccRight - centre)];
						int mask3 = lookup[Math.Abs(*original_p1Acc - centre)];
						int mask4 = lookup[Math.Abs(*original_p1AccLeft - centre)];
						int mask5 = lookup[Math.Abs(*original_p1AccRight - centre)];
						int mask6 = lookup[Math.Abs(*original_p2Acc - centre)];
						int mask7 = lookup[Math.Abs(*original_p2AccLeft - centre)];
						int mask8 = lookup[Math.Abs(*original_p2AccRight - centre)];

						int add = mask1 + mask2 + mask3 + mask4 + mask5 + mask6 + mask7 + mask8;

						if (min > add)
							min = add;

						// ysums is indexed by column and xsums by row, the reverse of the byte
						// variants; findMaxWindow is called with the matching sizes below.
						ysums[x - pad_left] += add;
						xsums[y - pad_top] += add;

						output_p0++;

						original_p0Acc = original_p0Acc + 1;
						original_p0AccLeft = original_p0AccLeft + 1;
						original_p0AccRight = original_p0AccRight + 1;

						original_p1Acc = original_p1Acc + 1;
						original_p1AccLeft = original_p1AccLeft + 1;
						original_p1AccRight = original_p1AccRight + 1;

						original_p2Acc = original_p2Acc + 1;
						original_p2AccLeft = original_p2AccLeft + 1;
						original_p2AccRight = original_p2AccRight + 1;

						++output2_p;
					}
				}
			}
			// The pointer walk is over, so the buffer can be unlocked before the searches, which
			// only read the managed sums.
			outputNativeBuffer.Unlock();

			int window = 256;
			// Start column of the best 256-wide band scanning left to right; among equal window
			// totals the first one found is kept.
			int max_x_idx = findMaxWindow(ysums, window, size_x, pad_left, pad_right) + pad_left;
			int max_y_idx = findMaxWindow(xsums, window, size_y, pad_top, pad_bottom) + pad_top;


			// The search is repeated on the reversed totals so that ties resolve toward the right
			// end instead. The reversed index is turned back into a start column: for size_x =
			// 300, pads of 1 and a reversed result of 0, the band starts at 300 - 0 - 1 - 256 =
			// 43, the last band that fits.
			int max_x_idx2 = size_x - findMaxWindow(ysums.Reverse().ToArray(), window, size_x, pad_left, pad_right) - pad_right - window;


			int max_y_idx2 = size_y - findMaxWindow(xsums.Reverse().ToArray(), window, size_y, pad_top, pad_bottom) - pad_bottom - window;

			long end = Stopwatch.GetTimestamp();
			duration_ms = ((double)end - (double)start) / Stopwatch.Frequency * 1000;
			// DEBUG DRAW
			output.UnlockBits(output_bits);
			// The returned image is built from the Int32 grayscale buffer, not from aOriginal, so
			// the caller's bitmap is left untouched.
			Bitmap b_out = ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsInt32(morphBuffers.R.ColumnsInUse, morphBuffers.R.RowsInUse, 0, outputNativeBuffer);
			Bitmap b = b_out;
			Graphics g = Graphics.FromImage(b);
			// DrawAreas draws the forward band in red or lime and the reversed band in blue or
			// yellow, and when they overlap on both axes it fills their averaged square.
			DrawAreas(g, window, size_x, size_y, max_x_idx, max_x_idx2, max_y_idx, max_y_idx2);
			g.Dispose();
			return b;

		}

		/// <summary>
		/// Like the dilate variant, but each channel is shrunk with fastShrinkNof8 instead of
		/// dilated, and each neighbor score is the difference of the logs of two gray values rather
		/// than the log of their difference. It also recomputes the reverse search through
		/// findMaxWindowReverse and throws if that result disagrees with the reversed-array route.
		/// </summary>
		unsafe public static Bitmap MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink(Bitmap aOriginal, int pad_left, int pad_right, int pad_top, int pad_bottom, out double duration_ms
			, out int[] ysums
			, out int[] xsums)
		{
			ExclusiveNativeBuffer inputNativeBufer = ExclusiveNativeBuffer.CreateFromBitmap(Make32Bpp(aOriginal));
			ExclusiveNativeBufferRGBTuple morphBuffers = new ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
			ExclusiveNativeBufferRGBTuple channelBuffers = new ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
			ExclusiveNativeBuffer channelBuffer3 = new ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height, false);
			ExclusiveNativeBuffer tempBuffer = new ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height, false);
			// This table subtracts 1 instead of 2: value 12 maps to 3 - 1 = 2 and value 100 to 6 -
			// 1 = 5. It is indexed by raw gray values, so those must stay within 0..255.
			int[] lookup = new int[256];
			for (int i = 1; i < 256; ++i)
			{
				lookup[i] = (int)(Math.Log(i) / Math.Log(2)) - 1;
				if (lookup[i] < 0) lookup[i] = 0;
			}

			int size_x = aOriginal.Width;
			int size_y = aOriginal.Height;
			ysums = new int[size_x - pad_left - pad_right];
			xsums = new int[size_y - pad_top - pad_bottom];

			ExclusiveNativeBuffer outputNativeBuffer = new ExclusiveNativeBuffer(0, size_x, size_y, false);
			Rectangle r = new Rectangle(0, 0, size_x, size_y);
			Bitmap output = new Bitmap(size_x, size_y);
			BitmapData output_bits = output.LockBits(r, ImageLockMode.ReadWrite, output.PixelFormat);

			long start = Stopwatch.GetTimestamp();

			nqAlgorithms.fastBGRASplitToBGRSignedByte(inputNativeBufer, channelBuffers);


			// channelBuffer3 is scratch space passed to each shrink call; since the three calls
			// run one after another, one scratch buffer is enough.
			nqAlgorithms.fastShrinkNof8(channelBuffers.R, morphBuffers.R, channelBuffer3, logCropShrink, logCrop);
			nqAlgorithms.fastShrinkNof8(channelBuffers.G, morphBuffers.G, channelBuffer3, logCropShrink, logCrop);
			nqAlgorithms.fastShrinkNof8(channelBuffers.B, morphBuffers.B, channelBuffer3, logCropShrink, logCrop);
			// The three shrunk planes become one Int32 gray value per pixel, which the loop below
			// reads.
			ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(outputNativeBuffer, morphBuffers.R.ColumnsInUse, morphBuffers.R.RowsInUse, 0, morphBuffers.R, morphBuffers.G, morphBuffers.B);

			outputNativeBuffer.Lock();
			int min = int.MaxValue;

			unsafe
			{
				for (int y = pad_top; y < outputNativeBuffer.Height - pad_bottom; y++)
				{
					int* output_p0 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * y) + pad_left;
					int* output_p1 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y - 1)) + pad_left;
					int* output_p2 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y + 1)) + pad_left;
					int* original_p0Acc = output_p0;
					int* original_p0AccLeft = output_p0 - 1;
					int* original_p0AccRight = output_p0 + 1;

					int* original_p1Acc = output_p1;
					int* original_p1AccLeft = output_p1 - 1;
					int* original_p1AccRight = output_p1 + 1;

					int* original_p2Acc = output_p2;
					int* original_p2AccLeft = output_p2 - 1;
					int* original_p2AccRight = output_p2 + 1;

					uint* output2_p = (uint*)(output_bits.Scan0 + output_bits.Stride * y);
					for (int x = pad_left; x < outputNativeBuffer.Width - pad_right; x++)
					{
						int centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						// Difference of logs: a neighbor of 100 and a center of 12 score |5 - 2| =
						// 3, while 100 against 90 scores |5 - 5| = 0. The score therefore tracks
						// ratios between gray levels rather than absolute steps.
						int mask1 = Math.Abs(lookup[*original_p0AccLeft] - lookup[centre]);
						int mask2 = Math.Abs(lookup[*original_p0AccRight] - lookup[centre]);
						int mask3 = Math.Abs(lookup[*original_p1Acc] - lookup[centre]);
						int mask4 = Math.Abs(lookup[*original_p1AccLeft] - lookup[centre]);
						int mask5 = Math.Abs(lookup[*original_p1AccRight] - lookup[centre]);
						int mask6 = Math.Abs(lookup[*original_p2Acc] - lookup[centre]);
						int mask7 = Math.Abs(lookup[*original_p2AccLeft] - lookup[centre]);
						int mask8 = Math.Abs(lookup[*original_p2AccRight] - lookup[centre]);

						int add = mask1 + mask2 + mask3 + mask4 + mask5 + mask6 + mask7 + mask8;

						if (min > add)
							min = add;

						ysums[x - pad_left] += add;
						xsums[y - pad_top] += add;

						output_p0++;

						original_p0Acc = original_p0Acc + 1;
						original_p0AccLeft = original_p0AccLeft + 1;
						original_p0AccRight = original_p0AccRight + 1;

						original_p1Acc = original_p1Acc + 1;
						original_p1AccLeft = original_p1AccLeft + 1;
						original_p1AccRight = original_p1AccRight + 1;

						original_p2Acc = original_p2Acc + 1;
						original_p2AccLeft = original_p2AccLeft + 1;
						original_p2AccRight = original_p2AccRight + 1;

						++output2_p;
					}
				}
			}
			outputNativeBuffer.Unlock();

			int window = 256;
			int max_x_idx = findMaxWindow(ysums, window, size_x, pad_left, pad_right) + pad_left;
			int max_y_idx = findMaxWindow(xsums, window, size_y, pad_top, pad_bottom) + pad_top;

			// findMaxWindowReverse scans the totals from the end in place, without copying, and
			// returns an index counted from the right.
			int max_x_idx2_rev = findMaxWindowReverse(ysums, window, size_x, pad_left, pad_right);
			int max_x_idx2 = size_x - findMaxWindow(ysums.Reverse().ToArray(), window, size_x, pad_left, pad_right) - pad_right - window;
			int size_right = size_x - max_x_idx2_rev;
			int size_right2 = size_right + pad_right;
			int size_right3 = size_right2 - pad_right - pad_right;
			int size_right4 = size_right3 - window;
			// size_right4 simplifies to size_x - max_x_idx2_rev - pad_right - window, the same
			// conversion used for max_x_idx2. The two routes must give the same start column, and
			// any mismatch throws.
			if (max_x_idx2 != size_right4)
				throw new Exception("max_x_idx2 - max_x_idx2_rev");

			// Only the row result is computed through the reversed-array route; the columns carry
			// the extra cross-check.
			int max_y_idx2 = size_y - findMaxWindow(xsums.Reverse().ToArray(), window, size_y, pad_top, pad_bottom) - pad_bottom - window;

			long end = Stopwatch.GetTimestamp();
			duration_ms = ((double)end - (double)start) / Stopwatch.Frequency * 1000;
			// DEBUG DRAW
			output.UnlockBits(output_bits);
			Bitmap b_out = ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsInt32(morphBuffers.R.ColumnsInUse, morphBuffers.R.RowsInUse, 0, outputNativeBuffer);
			Bitmap b = b_out;
			Graphics g = Graphics.FromImage(b);
			DrawAreas(g, window, size_x, size_y, max_x_idx, max_x_idx2, max_y_idx, max_y_idx2);
			g.Dispose();
			return b;

		}

		/// <summary>
		/// Allocation-free version of the shrink-based scoring for repeated use. The caller
		/// supplies every buffer, the window size, the value-to-log table, per-column and per-row
		/// weights, and the sum arrays, and receives the chosen band starts through max_x_idx and
		/// max_y_idx. It always returns null; the drawing helpers are separate so the caller can
		/// draw from those results.
		/// </summary>
		unsafe public static Bitmap MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(
			ExclusiveNativeBuffer aInputBuf,
			ExclusiveNativeBufferRGBTuple aMorphBufferrs,
			ExclusiveNativeBufferRGBTuple aChannelBufers,
			ExclusiveNativeBuffer aTempBuffer,
			int window,
			int pad_left, int pad_right, int pad_top, int pad_bottom
			, out double duration_ms
			, double[] ysums
			, double[] xsums
			, double[] lookup
			, double[] weight_x
			, double[] weight_y
			, out int max_x_idx
			, out int max_y_idx)
		{
			// Image size comes from the input buffer's in-use columns and rows, while the loop
			// bounds use outputNativeBuffer's Width and Height; the caller must size aTempBuffer
			// to match.
			int size_x = aInputBuf.ColumnsInUse;
			int size_y = aInputBuf.RowsInUse;

			// The sums are accumulated with +=, and the arrays are reused from call to call, so
			// they must be cleared first or earlier totals would carry over.
			Array.Clear(ysums, 0, ysums.Length);
			Array.Clear(xsums, 0, xsums.Length);

			Rectangle r = new Rectangle(0, 0, size_x, size_y);

			long start = Stopwatch.GetTimestamp();

			nqAlgorithms.fastBGRASplitToBGRSignedByte(aInputBuf, aChannelBufers);


			// aTempBuffer serves as scratch for all three shrinks and only afterwards is
			// overwritten with the grayscale below, so this order must be kept.
			nqAlgorithms.fastShrinkNof8(aChannelBufers.R, aMorphBufferrs.R, aTempBuffer, logCropShrink, logCrop);
			nqAlgorithms.fastShrinkNof8(aChannelBufers.G, aMorphBufferrs.G, aTempBuffer, logCropShrink, logCrop);
			nqAlgorithms.fastShrinkNof8(aChannelBufers.B, aMorphBufferrs.B, aTempBuffer, logCropShrink, logCrop);
			// From here aTempBuffer holds the Int32 grayscale that the scoring loop reads.
			var outputNativeBuffer = aTempBuffer;
			// The caller's lookup must cover every gray value produced here, since those values
			// index it directly below.
			ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(outputNativeBuffer, aMorphBufferrs.R.ColumnsInUse, aMorphBufferrs.R.RowsInUse, 0, aMorphBufferrs.R, aMorphBufferrs.G, aMorphBufferrs.B);

			outputNativeBuffer.Lock();
			double min = double.MaxValue;

			unsafe
			{
				// As in the integer variants, every pad must be at least 1 so that the neighbor
				// rows and columns exist.
				for (int y = pad_top; y < outputNativeBuffer.Height - pad_bottom; y++)
				{
					int* output_p0 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * y) + pad_left;
					int* output_p1 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y - 1)) + pad_left;
					int* output_p2 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y + 1)) + pad_left;
					int* original_p0Acc = output_p0;
					int* original_p0AccLeft = output_p0 - 1;
					int* original_p0AccRight = output_p0 + 1;

					int* original_p1Acc = output_p1;
					int* original_p1AccLeft = output_p1 - 1;
					int* original_p1AccRight = output_p1 + 1;

					int* original_p2Acc = output_p2;
					int* original_p2AccLeft = output_p2 - 1;
					int* original_p2AccRight = output_p2 + 1;

					for (int x = pad_left; x < outputNativeBuffer.Width - pad_right; x++)
					{
						int centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						double mask1 = Math.Abs(lookup[*original_p0AccLeft] - lookup[centre]);
						double mask2 = Math.Abs(lookup[*original_p0AccRight] - lookup[centre]);
						double mask3 = Math.Abs(lookup[*original_p1Acc] - lookup[centre]);
						double mask4 = Math.Abs(lookup[*original_p1AccLeft] - lookup[centre]);
						double mask5 = Math.Abs(lookup[*original_p1AccRight] - lookup[centre]);
						double mask6 = Math.Abs(lookup[*original_p2Acc] - lookup[centre]);
						double mask7 = Math.Abs(lookup[*original_p2AccLeft] - lookup[centre]);
						double mask8 = Math.Abs(lookup[*original_p2AccRight] - lookup[centre]);

						double add = mask1 + mask2 + mask3 + mask4 + mask5 + mask6 + mask7 + mask8;
						// Each score is scaled by its column weight times its row weight before
						// summing: a score of 6 with weights 0.5 and 0.8 adds 2.4. weight_x needs
						// an entry for every x up to Width - pad_right - 1, and weight_y for every
						// y up to Height - pad_bottom - 1.
						add *= weight_x[x] * weight_y[y];

						if (min > add)
							min = add;

						ysums[x - pad_left] += add;
						xsums[y - pad_top] += add;

						output_p0++;

						original_p0Acc = original_p0Acc + 1;
						original_p0AccLeft = original_p0AccLeft + 1;
						original_p0AccRight = original_p0AccRight + 1;

						original_p1Acc = original_p1Acc + 1;
						original_p1AccLeft = original_p1AccLeft + 1;
						original_p1AccRight = original_p1AccRight + 1;

						original_p2Acc = original_p2Acc + 1;
						original_p2AccLeft = original_p2AccLeft + 1;
						original_p2AccRight = original_p2AccRight + 1;
					}
				}
			}
			outputNativeBuffer.Unlock();

			int max_x_idx2;
			// The double search starts from double.MinValue, so it still returns a valid first
			// window when all totals are zero or negative.
			max_x_idx = findMaxWindow_double(ysums, window, size_x, pad_left, pad_right) + pad_left;
			// The reverse scan is converted back into a start column with the same formula as the
			// integer variants: size_x minus the reversed index, the right pad and the window.
			max_x_idx2 = size_x - findMaxWindowReverse_double(ysums, window, size_x, pad_left, pad_right) - pad_right - window;

			int max_y_idx2;
			max_y_idx = findMaxWindow_double(xsums, window, size_y, pad_top, pad_bottom) + pad_top;
			max_y_idx2 = size_y - findMaxWindowReverse_double(xsums, window, size_y, pad_top, pad_bottom) - pad_bottom - window;

			long end = Stopwatch.GetTimestamp();
			duration_ms = ((double)end - (double)start) / Stopwatch.Frequency * 1000;

			// If the reverse start lies between the forward start and the forward start plus
			// window, the two bands overlap and the reported start is their midpoint, e.g. forward
			// 40 and reverse 60 give 50. Otherwise the forward start is kept.
			if (max_x_idx2 < max_x_idx || max_x_idx2 > max_x_idx + window)
			{
				max_x_idx = max_x_idx;
			}
			else
				max_x_idx = (max_x_idx2 + max_x_idx) / 2;

			if (max_y_idx2 < max_y_idx || max_y_idx2 > max_y_idx + window)
			{
				max_y_idx = max_y_idx;
			}
			else
				max_y_idx = (max_y_idx2 + max_y_idx) / 2;
			// Results travel only through the out parameters and the caller's sum arrays.
			return null;
		}

		/// <summary>
		/// Test variant of the double pipeline that keeps, per pixel, two 6-neighbor measures in
		/// caller-supplied 2D arrays indexed [x, y]: a difference of logs and a raw absolute
		/// difference. Log scores are then zeroed wherever the raw measure falls below 20% of its
		/// largest value, and the remaining scores are weighted and summed into the column and row
		/// totals. The band search and midpoint merge match the non-test method, and null is
		/// returned.
		/// </summary>
		unsafe public static Bitmap MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double_test(
			ExclusiveNativeBuffer aInputBuf,
			ExclusiveNativeBufferRGBTuple aMorphBufferrs,
			ExclusiveNativeBufferRGBTuple aChannelBufers,
			ExclusiveNativeBuffer aTempBuffer,
			int window,
			int pad_left, int pad_right, int pad_top, int pad_bottom
			, out double duration_ms
			, double[] ysums
			, double[] xsums
			, double[] lookup
			, double[] weight_x
			, double[] weight_y
			, double[,] log_xy_delta
			, double[,] nrm_xy_delta
			, out int max_x_idx
			, out int max_y_idx)
		{
			int size_x = aInputBuf.ColumnsInUse;
			int size_y = aInputBuf.RowsInUse;

			// The arrays are cleared when present, but the scoring loop writes to both without a
			// check, so callers must always pass both 2D arrays, at least Width by Height.
			if (log_xy_delta != null)
				Array.Clear(log_xy_delta, 0, log_xy_delta.Length);
			if (nrm_xy_delta != null)
				Array.Clear(nrm_xy_delta, 0, log_xy_delta.Length);
			Array.Clear(ysums, 0, ysums.Length);
			Array.Clear(xsums, 0, xsums.Length);

			Rectangle r = new Rectangle(0, 0, size_x, size_y);

			long start = Stopwatch.GetTimestamp();

			nqAlgorithms.fastBGRASplitToBGRSignedByte(aInputBuf, aChannelBufers);


			// Same shrink chain as the non-test method, with aTempBuffer as scratch first and as
			// grayscale output afterwards.
			nqAlgorithms.fastShrinkNof8(aChannelBufers.R, aMorphBufferrs.R, aTempBuffer, logCropShrink, logCrop);
			nqAlgorithms.fastShrinkNof8(aChannelBufers.G, aMorphBufferrs.G, aTempBuffer, logCropShrink, logCrop);
			nqAlgorithms.fastShrinkNof8(aChannelBufers.B, aMorphBufferrs.B, aTempBuffer, logCropShrink, logCrop);
			var outputNativeBuffer = aTempBuffer;
			ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(outputNativeBuffer, aMorphBufferrs.R.ColumnsInUse, aMorphBufferrs.R.RowsInUse, 0, aMorphBufferrs.R, aMorphBufferrs.G, aMorphBufferrs.B);

			outputNativeBuffer.Lock();
			double min = double.MaxValue;
			double minNorm = double.MaxValue;
			double maxLog = double.MinValue;
			double maxNorm = double.MinValue;
			unsafe
			{
				for (int y = pad_top; y < outputNativeBuffer.Height - pad_bottom; y++)
				{
					int* output_p0 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * y) + pad_left;
					int* output_p1 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y - 1)) + pad_left;
					int* output_p2 = (int*)((IntPtr)outputNativeBuffer.MemoryPtr + outputNativeBuffer.Stride * (y + 1)) + pad_left;
					int* original_p0Acc = output_p0;
					int* original_p0AccLeft = output_p0 - 1;
					int* original_p0AccRight = output_p0 + 1;

					int* original_p1Acc = output_p1;
					int* original_p1AccLeft = output_p1 - 1;
					int* original_p1AccRight = output_p1 + 1;

					int* original_p2Acc = output_p2;
					int* original_p2AccLeft = output_p2 - 1;
					int* original_p2AccRight = output_p2 + 1;

					for (int x = pad_left; x < outputNativeBuffer.Width - pad_right; x++)
					{
						int centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						int original_p0AccLeft_sample = *original_p0AccLeft;
						int original_p0AccRight_sample = *original_p0AccRight;
						int original_p1Acc_sample = *original_p1Acc;
						int original_p1AccLeft_sample = *original_p1AccLeft;
						int original_p1AccRight_sample = *original_p1AccRight;
						int original_p2Acc_sample = *original_p2Acc;
						int original_p2AccLeft_sample = *original_p2AccLeft;
						int original_p2AccRight_sample = *original_p2AccRight;
						// Only the three neighbors in the row above and the three in the row below
						// are compared; the left and right neighbors in the center row are read
						// but left out of both sums.
						double mask3 = Math.Abs(lookup[original_p1Acc_sample] - lookup[centre]);
						double mask4 = Math.Abs(lookup[original_p1AccLeft_sample] - lookup[centre]);
						double mask5 = Math.Abs(lookup[original_p1AccRight_sample] - lookup[centre]);
						double mask6 = Math.Abs(lookup[original_p2Acc_sample] - lookup[centre]);
						double mask7 = Math.Abs(lookup[original_p2AccLeft_sample] - lookup[centre]);
						double mask8 = Math.Abs(lookup[original_p2AccRight_sample] - lookup[centre]);
						double add = mask3 + mask4 + mask5 + mask6 + mask7 + mask8;

						// The raw measure sums plain absolute gray differences over the same six
						// neighbors, so with gray values in 0..255 it lies in 0..1530.
						double mask11 = Math.Abs(original_p1Acc_sample - centre);
						double mask12 = Math.Abs(original_p1AccLeft_sample - centre);
						double mask13 = Math.Abs(original_p1AccRight_sample - centre);
						double mask14 = Math.Abs(original_p2Acc_sample - centre);
						double mask15 = Math.Abs(original_p2AccLeft_sample - centre);
						double mask16 = Math.Abs(original_p2AccRight_sample - centre);
						double addNorm = mask12 + mask11 + mask13 + mask15 + mask14 + mask16;
						// Both measures are stored per pixel because the threshold below needs
						// maxNorm, which is only known after the full pass.
						log_xy_delta[x, y] = add;
						nrm_xy_delta[x, y] = addNorm;

						if (min > add) min = add;
						if (maxLog < add) maxLog = add;
						if (minNorm > addNorm) minNorm = addNorm;
						if (maxNorm < addNorm) maxNorm = addNorm;

						output_p0++;

						original_p0Acc = original_p0Acc + 1;
						original_p0AccLeft = original_p0AccLeft + 1;
						original_p0AccRight = original_p0AccRight + 1;

						original_p1Acc = original_p1Acc + 1;
						original_p1AccLeft = original_p1AccLeft + 1;
						original_p1AccRight = original_p1AccRight + 1;

						original_p2Acc = original_p2Acc + 1;
						original_p2AccLeft = original_p2AccLeft + 1;
						original_p2AccRight = original_p2AccRight + 1;
					}
				}
				// Second pass: pixels whose raw contrast is below 20% of the image maximum lose
				// their log score, e.g. with maxNorm = 500 anything under 100 is zeroed.
				for (int y = pad_top; y < outputNativeBuffer.Height - pad_bottom; y++)
				{
					for (int x = pad_left; x < outputNativeBuffer.Width - pad_right; x++)
					{
						var temp = nrm_xy_delta[x, y];
						// This cut is relative to the current image; for a uniform image maxNorm
						// is 0, no value is below 0, and nothing is zeroed.
						if (temp < maxNorm * 0.2)
						{
							log_xy_delta[x, y] = 0;
						}
					}
				}
				// Third pass: the filtered log scores are weighted and added to the column and row
				// totals, as the non-test method does within its single loop.
				for (int y = pad_top; y < outputNativeBuffer.Height - pad_bottom; y++)
				{
					for (int x = pad_left; x < outputNativeBuffer.Width - pad_right; x++)
					{
						double value = log_xy_delta[x, y];
						// Weights are indexed by absolute image coordinates, the same as the 2D
						// arrays, while the sums are shifted by the pads.
						value *= weight_x[x] * weight_y[y];

						ysums[x - pad_left] += value;
						xsums[y - pad_top] += value;
					}
				}
			}
			outputNativeBuffer.Unlock();

			int max_x_idx2;
			// The forward start column is converted from padded to image coordinates by adding
			// pad_left.
			max_x_idx = findMaxWindow_double(ysums, window, size_x, pad_left, pad_right) + pad_left;
			max_x_idx2 = size_x - findMaxWindowReverse_double(ysums, window, size_x, pad_left, pad_right) - pad_right - window;

			int max_y_idx2;
			max_y_idx = findMaxWindow_double(xsums, window, size_y, pad_top, pad_bottom) + pad_top;
			max_y_idx2 = size_y - findMaxWindowReverse_double(xsums, window, size_y, pad_top, pad_bottom) - pad_bottom - window;

			long end = Stopwatch.GetTimestamp();
			duration_ms = ((double)end - (double)start) / Stopwatch.Frequency * 1000;

			// Same midpoint rule as the non-test method: the bands are averaged only when the
			// reverse start lies within one window of the forward start.
			if (max_x_idx2 < max_x_idx || max_x_idx2 > max_x_idx + window)
			{
				max_x_idx = max_x_idx;
			}
			else
				max_x_idx = (max_x_idx2 + max_x_idx) / 2;

			if (max_y_idx2 < max_y_idx || max_y_idx2 > max_y_idx + window)
			{
				max_y_idx = max_y_idx;
			}
			else
				max_y_idx = (max_y_idx2 + max_y_idx) / 2;
			// Results are returned through max_x_idx, max_y_idx, duration_ms and the caller's
			// arrays.
			return null;
		}

		/// <summary>
		/// Draws the chosen column band as two red vertical lines and the row band as two lime
		/// horizontal lines, each window pixels apart.
		/// </summary>
		public static void DrawSimpleAreas(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_x_idx2, int max_y_idx, int max_y_idx2)
		{
			g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
			g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);
			g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
			g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

		}
		/// <summary>
		/// Draws forward bands in red or lime and treats max_x_idx2 and max_y_idx2 as band end
		/// edges, drawing the second line window pixels before them. When the bands are close, it
		/// draws a brown averaged band, and when that happens on both axes it fills the averaged
		/// square with a plaid hatch.
		/// </summary>
		public static void DrawAreas_old(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_x_idx2, int max_y_idx, int max_y_idx2)
		{
			bool debugX = false;
			bool debugY = false;
			// Bands count as apart when the second band's start (its end minus window) lies more
			// than one window past the first band's end, or when the second end comes before the
			// first start.
			if (max_x_idx2 < max_x_idx || max_x_idx2 - window > max_x_idx + window)
			{
				g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
				g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

				g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
				g.DrawLine(Pens.Blue, max_x_idx2 - window, 0, max_x_idx2 - window, _Height);
			}
			else
			{
				g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
				g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

				g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
				g.DrawLine(Pens.Blue, max_x_idx2 - window, 0, max_x_idx2 - window, _Height);

				// The midpoint uses the second band's start, e.g. first start 40 and second end
				// 316 with window 256 give (60 + 40) / 2 = 50.
				max_x_idx = (max_x_idx2 - window + max_x_idx) / 2;
				g.DrawLine(Pens.Brown, max_x_idx, 0, max_x_idx, _Height);
				g.DrawLine(Pens.Brown, max_x_idx + window, 0, max_x_idx + window, _Height);
				debugX = true;
			}
			if (max_y_idx2 < max_y_idx || max_y_idx2 - window > max_y_idx + window)
			{
				g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
				g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

				g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
				g.DrawLine(Pens.Yellow, 0, max_y_idx2 - window, _Width, max_y_idx2 - window);
			}
			else
			{
				g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
				g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

				g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
				g.DrawLine(Pens.Yellow, 0, max_y_idx2 - window, _Width, max_y_idx2 - window);

				max_y_idx = (max_y_idx2 - window + max_y_idx) / 2;
				g.DrawLine(Pens.Brown, 0, max_y_idx, _Width, max_y_idx);
				g.DrawLine(Pens.Brown, 0, max_y_idx + window, _Width, max_y_idx + window);
				debugY = true;
			}

			// The hatched square is drawn only when both axes were merged, since it needs one
			// averaged start column and one averaged start row.
			if (debugX && debugY)
			{
				var brush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.Plaid, Color.FromArgb(128, Color.Red), Color.FromArgb(128, Color.Blue));
				g.FillRectangle(brush, max_x_idx, max_y_idx, window, window);
			}
		}
		/// <summary>
		/// Like DrawAreas_old, but the second indices are band starts: both bands run from their
		/// index to index + window. This matches how the *_double methods interpret max_x_idx2 and
		/// max_y_idx2.
		/// </summary>
		public static void DrawAreas(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_x_idx2, int max_y_idx, int max_y_idx2)
		{
			bool debugX = false;
			bool debugY = false;
			// The bands count as overlapping when the second start lies inside [max_x_idx,
			// max_x_idx + window], the same test the *_double methods use before averaging.
			if (max_x_idx2 < max_x_idx || max_x_idx2 > max_x_idx + window)
			{
				g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
				g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

				g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
				g.DrawLine(Pens.Blue, max_x_idx2 + window, 0, max_x_idx2 + window, _Height);
			}
			else
			{
				g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
				g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

				g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
				g.DrawLine(Pens.Blue, max_x_idx2 + window, 0, max_x_idx2 + window, _Height);

				// Integer midpoint of the two starts, e.g. 40 and 61 give 50; the brown lines then
				// show the band those methods would report.
				max_x_idx = (max_x_idx2 + max_x_idx) / 2;
				g.DrawLine(Pens.Brown, max_x_idx, 0, max_x_idx, _Height);
				g.DrawLine(Pens.Brown, max_x_idx + window, 0, max_x_idx + window, _Height);
				debugX = true;
			}
			if (max_y_idx2 < max_y_idx || max_y_idx2 > max_y_idx + window)
			{
				g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
				g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

				g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
				g.DrawLine(Pens.Yellow, 0, max_y_idx2 + window, _Width, max_y_idx2 + window);
			}
			else
			{
				g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
				g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

				g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
				g.DrawLine(Pens.Yellow, 0, max_y_idx2 + window, _Width, max_y_idx2 + window);

				max_y_idx = (max_y_idx2 + max_y_idx) / 2;
				g.DrawLine(Pens.Brown, 0, max_y_idx, _Width, max_y_idx);
				g.DrawLine(Pens.Brown, 0, max_y_idx + window, _Width, max_y_idx + window);
				debugY = true;
			}

			// The plaid square uses semi-transparent red and blue, so the image stays visible
			// under the chosen area.
			if (debugX && debugY)
			{
				var brush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.Plaid, Color.FromArgb(128, Color.Red), Color.FromArgb(128, Color.Blue));
				g.FillRectangle(brush, max_x_idx, max_y_idx, window, window);
			}
		}
		/// <summary>
		/// Draws one already-chosen square as brown lines across the whole image plus a
		/// plaid-hatched fill, for callers holding the merged results of the *_double methods.
		/// </summary>
		public static void DrawAreasRect(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_y_idx)
		{
			g.DrawLine(Pens.Brown, max_x_idx, 0, max_x_idx, _Height);
			g.DrawLine(Pens.Brown, max_x_idx + window, 0, max_x_idx + window, _Height);
			g.DrawLine(Pens.Brown, 0, max_y_idx, _Width, max_y_idx);
			g.DrawLine(Pens.Brown, 0, max_y_idx + window, _Width, max_y_idx + window);

			var brush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.Plaid, Color.FromArgb(128, Color.Red), Color.FromArgb(128, Color.Blue));
			g.FillRectangle(brush, max_x_idx, max_y_idx, window, window);

		}

		/// <summary>
		/// Grayscale first, then a red-channel dilation of that grayscale, then the same 8-neighbor
		/// log-difference scoring and 256-pixel band search as MakeLogFromGrayscale2. The bands are
		/// drawn on aOriginal itself, which is returned.
		/// </summary>
		public static Bitmap MakeLogFromGrayscale22(Bitmap aOriginal, out double duration_ms)
		{
			long start = Stopwatch.GetTimestamp();

			// Running grayscale before dilation means only one channel needs dilating, which works
			// because all three channels are equal after MakeGrayscale3.
			Bitmap bggr24 = MakeGrayscale3(aOriginal);

			// Blur grayscale img to increase connectivity
			Bitmap workbitmap = ImageErosionDilation.ExtBitmap.RedChannelDilateAndErodeFilter(bggr24, 3, ImageErosionDilation.ExtBitmap.MorphologyType.Dilation);

			// original is the undilated grayscale; it supplies only the sizes, while the pixels
			// come from workbitmap.
			Bitmap original = bggr24;
			Rectangle r = new Rectangle(0, 0, original.Width, original.Height);
			Bitmap output = new Bitmap(original.Width, original.Height);
			BitmapData output_bits = output.LockBits(r, ImageLockMode.ReadWrite, output.PixelFormat);
			// workbitmap is locked with original's rectangle, which assumes the dilation kept the
			// image size.
			BitmapData original_bits = workbitmap.LockBits(r, ImageLockMode.ReadOnly, workbitmap.PixelFormat);

			// Lookup of log2 for each possible value of a uint8
			int[] lookup = new int[256];
			for (int i = 1; i < 256; ++i)
			{
				lookup[i] = (int)(Math.Log(i) / Math.Log(2)) - 2;
				if (lookup[i] < 0) lookup[i] = 0;
			}

			int[] xsums = new int[original.Width];
			int[] ysums = new int[original.Height];

			int min = int.MaxValue;

			int pad_left = 1;
			int pad_right = pad_left;
			int pad_bottom = pad_left;
			int pad_top = pad_left;

			unsafe
			{
				// Offset 2 reads the red byte, the one channel the dilation touched.
				for (int y = pad_bottom; y < original.Height - pad_top; y++)
				{
					byte* original_p0 = (byte*)(original_bits.Scan0 + original_bits.Stride * y) + 2 + 4;
					byte* original_p1 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y - 1)) + 2 + 4;
					byte* original_p2 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y + 1)) + 2 + 4;

					byte* original_p0Acc = original_p0;
					byte* original_p0AccLeft = original_p0 - 4;
					byte* original_p0AccRight = original_p0 + 4;

					byte* original_p1Acc = original_p1;
					byte* original_p1AccLeft = original_p1 - 4;
					byte* original_p1AccRight = original_p1 + 4;

					byte* original_p2Acc = original_p2;
					byte* original_p2AccLeft = original_p2 - 4;
					byte* original_p2AccRight = original_p2 + 4;

					uint* output_p = (uint*)(output_bits.Scan0 + output_bits.Stride * y);
					for (int x = pad_right; x < original.Width - pad_left; x++)
					{
						byte centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						int mask1 = lookup[Math.Abs(*original_p0AccLeft - centre)];
						int mask2 = lookup[Math.Abs(*original_p0AccRight - centre)];
						int mask3 = lookup[Math.Abs(*original_p1Acc - centre)];
						int mask4 = lookup[Math.Abs(*original_p1AccLeft - centre)];
						int mask5 = lookup[Math.Abs(*original_p1AccRight - centre)];
						int mask6 = lookup[Math.Abs(*original_p2Acc - centre)];
						int mask7 = lookup[Math.Abs(*original_p2AccLeft - centre)];
						int mask8 = lookup[Math.Abs(*original_p2AccRight - centre)];

						int add = mask1 + mask2 + mask3 + mask4 + mask5 + mask6 + mask7 + mask8;

						if (min > add)
							min = add;

						xsums[x - pad_right] += add;
						ysums[y - pad_bottom] += add;

						// No pixel is written to output here; only the totals and the pointer
						// steps matter.
						output_p++;

						original_p0Acc += 4;
						original_p0AccLeft += 4;
						original_p0AccRight += 4;

						original_p1Acc += 4;
						original_p1AccLeft += 4;
						original_p1AccRight += 4;

						original_p2Acc += 4;
						original_p2AccLeft += 4;
						original_p2AccRight += 4;
					}
				}
			}
			workbitmap.UnlockBits(original_bits);
			output.UnlockBits(output_bits);

			// As in the other byte variants, the image must be at least 259 pixels each way for
			// the 256 window with pads of 1.
			int window = 256;
			int max_x_idx = findMaxWindow(xsums, window, aOriginal.Width, pad_right, pad_left) + pad_right;
			int max_y_idx = findMaxWindow(ysums, window, aOriginal.Height, pad_bottom, pad_top) + pad_bottom;

			long end = Stopwatch.GetTimestamp();
			duration_ms = ((double)end - (double)start) / Stopwatch.Frequency * 1000;

			// DEBUG DRAW
			Bitmap b = aOriginal;
			// Timing has already ended, so this drawing does not count toward duration_ms.
			Graphics g = Graphics.FromImage(b);
			g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, output.Height);
			g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, output.Height);
			g.DrawLine(Pens.Lime, 0, max_y_idx, output.Width, max_y_idx);
			g.DrawLine(Pens.Lime, 0, max_y_idx + window, output.Width, max_y_idx + window);
			g.Dispose();
			return b;

		}
		/// <summary>
		/// Byte-based 8-neighbor scoring and band search on the grayscale of aOriginal, with the
		/// score image written to output and the bands drawn on aOriginal, which is returned; it
		/// has no timing output.
		/// </summary>
		unsafe public static Bitmap MakeLogFromGrayscaleDilate(Bitmap aOriginal)
		{
			Bitmap workbitmap = ImageErosionDilation.ExtBitmap.DilateAndErodeFilter(aOriginal, 3, ImageErosionDilation.ExtBitmap.MorphologyType.Dilation, true, true, true);

			// The scoring reads this grayscale of aOriginal itself.
			Bitmap original = MakeGrayscale3(aOriginal);
			Rectangle r = new Rectangle(0, 0, original.Width, original.Height);
			Bitmap output = new Bitmap(original.Width, original.Height);
			BitmapData output_bits = output.LockBits(r, ImageLockMode.ReadWrite, output.PixelFormat);
			BitmapData original_bits = original.LockBits(r, ImageLockMode.ReadOnly, original.PixelFormat);
			int[] lookup = new int[256];
			for (int i = 1; i < 256; ++i)
			{
				lookup[i] = (int)(Math.Log(i) / Math.Log(2)) - 2;
				if (lookup[i] < 0) lookup[i] = 0;
			}

			int[] xsums = new int[original.Width];
			int[] ysums = new int[original.Height];

			int min = int.MaxValue;

			int pad_left = 1;
			int pad_right = pad_left;
			int pad_bottom = pad_left;
			int pad_top = pad_left;

			unsafe
			{
				for (int y = pad_bottom; y < original.Height - pad_top; y++)
				{
					byte* original_p0 = (byte*)(original_bits.Scan0 + original_bits.Stride * y) + 2 + 4;
					byte* original_p1 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y - 1)) + 2 + 4;
					byte* original_p2 = (byte*)(original_bits.Scan0 + original_bits.Stride * (y + 1)) + 2 + 4;

					byte* original_p0Acc = original_p0;
					byte* original_p0AccLeft = original_p0 - 4;
					byte* original_p0AccRight = original_p0 + 4;

					byte* original_p1Acc = original_p1;
					byte* original_p1AccLeft = original_p1 - 4;
					byte* original_p1AccRight = original_p1 + 4;

					byte* original_p2Acc = original_p2;
					byte* original_p2AccLeft = original_p2 - 4;
					byte* original_p2AccRight = original_p2 + 4;

					uint* output_p = (uint*)(output_bits.Scan0 + output_bits.Stride * y);
					for (int x = pad_right; x < original.Width - pad_left; x++)
					{
						byte centre = *original_p0Acc;
						int trunct = centre & 0xf8;
						int mask1 = lookup[Math.Abs(*original_p0AccLeft - centre)];
						int mask2 = lookup[Math.Abs(*original_p0AccRight - centre)];
						int mask3 = lookup[Math.Abs(*original_p1Acc - centre)];
						int mask4 = lookup[Math.Abs(*original_p1AccLeft - centre)];
						int mask5 = lookup[Math.Abs(*original_p1AccRight - centre)];
						int mask6 = lookup[Math.Abs(*original_p2Acc - centre)];
						int mask7 = lookup[Math.Abs(*original_p2AccLeft - centre)];
						int mask8 = lookup[Math.Abs(*original_p2AccRight - centre)];

						int add = mask1 + mask2 + mask3 + mask4 + mask5 + mask6 + mask7 + mask8;

						if (min > add)
							min = add;

						xsums[x - pad_right] += add;
						ysums[y - pad_bottom] += add;

						*output_p = (uint)(add * 100 << 8 | 0xff000000);
						output_p++;

						original_p0Acc += 4;
						original_p0AccLeft += 4;
						original_p0AccRight += 4;

						original_p1Acc += 4;
						original_p1AccLeft += 4;
						original_p1AccRight += 4;

						original_p2Acc += 4;
						original_p2AccLeft += 4;
						original_p2AccRight += 4;
					}
				}
			}
			original.UnlockBits(original_bits);
			output.UnlockBits(output_bits);

			// Same 256 window and pad conversion as the other byte variants.
			int window = 256;
			int max_x_idx = findMaxWindow(xsums, window, aOriginal.Width, pad_right, pad_left) + pad_right;
			int max_y_idx = findMaxWindow(ysums, window, aOriginal.Height, pad_bottom, pad_top) + pad_bottom;


			// DEBUG DRAW
			Bitmap b = aOriginal;
			Graphics g = Graphics.FromImage(b);
			g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, output.Height);
			g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, output.Height);
			g.DrawLine(Pens.Lime, 0, max_y_idx, output.Width, max_y_idx);
			g.DrawLine(Pens.Lime, 0, max_y_idx + window, output.Width, max_y_idx + window);
			g.Dispose();
			return b;

		}

		#region Private
		/// <summary>
		/// Sliding-window maximum over sums: it returns the start index, relative to the first
		/// interior entry, of the window-long run with the largest total. Each step updates the
		/// running total in constant time, dropping the entry that leaves and adding the one that
		/// enters.
		/// </summary>
		private static int findMaxWindow(int[] sums, int window, int length, int pad_left, int pad_right)
		{
			// calcLength is the number of valid totals after removing both pads, e.g. 300 - 1 - 1
			// = 298.
			int calcLength = length - pad_left - pad_right;
			// One slot per tested start: with calcLength 298 and window 256 that is 42. calcLength
			// must exceed window, since a negative size throws and a zero size fails at
			// localSums[0].
			int[] localSums = new int[calcLength - window];
			// Seed the first window with sums[0] through sums[window - 1].
			for (int x = 0; x < window; ++x)
				localSums[0] += sums[x];
			// Each step drops sums[start - 1] and adds sums[start + window - 1]. For sums {1, 5,
			// 2, 7, 3} and window 2, the window totals are 6, then 6 - 1 + 2 = 7, then 7 - 5 + 7 =
			// 9, so start 2 is returned.
			for (int x = window + 1; x < calcLength; ++x)
				localSums[x - window] = localSums[x - window - 1] - sums[x - window - 1] + sums[x - 1];

			// Starting the maximum at 0 means that if no window total is positive, start 0 is
			// returned.
			int localMaximum = 0;
			int localMaximumIndex = 0;
			for (int x = 0; x < localSums.Length; ++x)
			{
				// Strict > keeps the first of several equal maxima, so ties resolve toward the
				// lowest start.
				if (localSums[x] > localMaximum)
				{
					localMaximum = localSums[x];
					localMaximumIndex = x;
				}
			}

			// The result is relative; callers add the leading pad to get an image coordinate.
			return localMaximumIndex;
		}


		/// <summary>
		/// Double version of findMaxWindow for the weighted sums of the *_double methods, with the
		/// same window layout and tie rule.
		/// </summary>
		private static int findMaxWindow_double(double[] sums, int window, int length, int pad_left, int pad_right)
		{
			int calcLength = length - pad_left - pad_right;
			double[] localSums = new double[calcLength - window];
			for (int x = 0; x < window; ++x)
				localSums[0] += sums[x];
			for (int x = window + 1; x < calcLength; ++x)
				localSums[x - window] = localSums[x - window - 1] - sums[x - window - 1] + sums[x - 1];

			// Starting from double.MinValue, the first window always becomes the initial maximum,
			// so all-zero or negative totals still give start 0.
			double localMaximum = double.MinValue;
			int localMaximumIndex = 0;
			for (int x = 0; x < localSums.Length; ++x)
			{
				if (localSums[x] > localMaximum)
				{
					localMaximum = localSums[x];
					localMaximumIndex = x;
				}
			}

			return localMaximumIndex;
		}
		/// <summary>
		/// Same sliding window as findMaxWindow, but read from the end of sums backward without
		/// copying; entry k of the scan is sums[calcLength - 1 - k]. The result counts from the
		/// right, so callers convert it with length - index - pad_right - window.
		/// </summary>
		private static int findMaxWindowReverse(int[] sums, int window, int length, int pad_left, int pad_right)
		{
			int calcLength = length - pad_left - pad_right;
			int[] localSums = new int[calcLength - window];
			// The first window holds the last window entries: sums[calcLength - 1] down to
			// sums[calcLength - window].
			for (int x = 0; x < window; ++x)
				localSums[0] += sums[calcLength - (x) - 1];
			// Each step drops the entry nearest the end of the current window and adds the next
			// one toward the start of the array, mirroring the forward update.
			for (int x = window + 1; x < calcLength; ++x)
				localSums[x - window] = localSums[x - window - 1] - sums[calcLength - 1 - (x - window - 1)] + sums[calcLength - 1 - (x - 1)];

			int localMaximum = 0;
			int localMaximumIndex = 0;
			for (int x = 0; x < localSums.Length; ++x)
			{
				if (localSums[x] > localMaximum)
				{
					localMaximum = localSums[x];
					localMaximumIndex = x;
				}
			}

			return localMaximumIndex;
		}
		/// <summary>
		/// Double version of findMaxWindowReverse; with strict &gt; and the reversed order, ties
		/// resolve toward the rightmost band in image coordinates.
		/// </summary>
		private static int findMaxWindowReverse_double(double[] sums, int window, int length, int pad_left, int pad_right)
		{
			int calcLength = length - pad_left - pad_right;
			double[] localSums = new double[calcLength - window];
			for (int x = 0; x < window; ++x)
				localSums[0] += sums[calcLength - (x) - 1];
			for (int x = window + 1; x < calcLength; ++x)
				localSums[x - window] = localSums[x - window - 1] - sums[calcLength - 1 - (x - window - 1)] + sums[calcLength - 1 - (x - 1)];

			// As in findMaxWindow_double, starting from double.MinValue guarantees a defined first
			// maximum.
			double localMaximum = double.MinValue;
			int localMaximumIndex = 0;
			for (int x = 0; x < localSums.Length; ++x)
			{
				if (localSums[x] > localMaximum)
				{
					localMaximum = localSums[x];
					localMaximumIndex = x;
				}
			}

			return localMaximumIndex;
		}
		#endregion
	}
}
