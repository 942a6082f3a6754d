  /*
   * Finds edges in a 4-byte-per-pixel image held in a circular native row buffer with a
   * Canny-style pipeline and writes them as a 0/255 byte mask. A grey copy is read into mTempByte
   * and smoothed with an integer Gaussian kernel into mTempInt. That is turned into gradient
   * magnitude and angle, thinned against the two neighbours across the edge, split into strong and
   * weak points, and grown from strong points into mEdgeMapRGB. The mask is then copied to a
   * native buffer and run through two square BinaryMorphology passes and an optional third. All
   * work arrays are allocated once and cleared at the start of every detection, so one instance
   * cannot run two detections at the same time.
   */
  using System;
  using System.Threading.Tasks;
  using ImagingCore;
  using Native;
  using System.Drawing;
  using TubeContracts.Inspection.Buffers;

  namespace Brilato.Core
  {
    /// <summary>
    /// Every work array is indexed [x, y] with the column first and sized by the constructor's
    /// maximum width and height, so an input's ColumnsInUse and RowsInUse must not exceed those.
    /// </summary>
    public class nqCannyOptimized : ICanny
    {
      private int mUsedWidth;
      private int mUsedHeight;

      /// <summary>
      /// Holds the grey image during smoothing, then is cleared and reused as mEdgePoints, so the
      /// grey values are gone once suppression starts.
      /// </summary>
      public byte[,] mTempByte;
      public int[,] mTempInt;

      public byte[,] mGreyImage;

      private int[,] mGaussianKernel;

      private float[,] mKernel;
      private int mKernelWeight;

      public float[,] mTangent;

      public int[,] mFilteredImage;

      public float[,] mGradient;

      /// <summary>
      /// Point class per pixel: 0 none, 1 strong (at or above the max threshold), 2 weak (between
      /// the two thresholds).
      /// </summary>
      private byte[,] mEdgePoints;

      public byte[,] mEdgeMapRGB;
      /// <summary>
      /// Set to 255 on each pixel Travers enters; only ClearArrays resets it, so within one
      /// detection a chain is never walked twice.
      /// </summary>
      public byte[,] mVisitedMap;

      private bool performEdgeDilationTwice;
      private int mEdgeExtensionRadius;

      private void CreateArraysParams(int aWidth, int aHeight, int N)
      {
        mTempByte = new byte[aWidth, aHeight];
        mEdgeMapRGB = new byte[aWidth, aHeight];
        mVisitedMap = new byte[aWidth, aHeight];

        mTempInt = new int[aWidth, aHeight];

        mTangent = new float[aWidth, aHeight];

        mGradient = new float[aWidth, aHeight];

        mKernel = new float[N, N];
        mGaussianKernel = new int[N, N];

        ClearArrays();
      }

      /// <summary>
      /// Array.Clear on a multidimensional array with its total Length zeroes every element; the
      /// eight clears touch different arrays, so they can run in parallel.
      /// </summary>
      private void ClearArrays()
      {
        Parallel.Invoke(() => Array.Clear(mTempByte, 0, mTempByte.Length),
        () =>
          Array.Clear(mEdgeMapRGB, 0, mEdgeMapRGB.Length),
        () => Array.Clear(mVisitedMap, 0, mVisitedMap.Length),
        () => Array.Clear(mTempInt, 0, mTempInt.Length),
        () => Array.Clear(mTangent, 0, mTangent.Length),
        () => Array.Clear(mGradient, 0, mGradient.Length),
        () => Array.Clear(mKernel, 0, mKernel.Length),
        () => Array.Clear(mGaussianKernel, 0, mGaussianKernel.Length));
      }

      //-----------------INITIALISE DEFAULT PARAMETERS  -----------------------//
      private int mKernelSize = 5;
      private float mSigma = 1.0f;
      private float mMaxHysteresisThresh = 20.0f;
      private float mMinHysteresisThresh = 10.0f;

      private readonly ImagingCore.BinaryMorphology m_erosionTaskUnmanaged = new ImagingCore.BinaryMorphology();
      private readonly ImagingCore.BinaryMorphology m_dilationTaskUnmanaged = new ImagingCore.BinaryMorphology();

      public nqCannyOptimized(int aMaxWidth, int aMaxHeight,
        float maxHysteresisThreshold,
        float minHysteresisThreshold,
        int gaussianMaskSize,
        float sigmaForGaussianKernel,
        bool performEdgeDilationTwice,
        int edgeExtensionRadius)
      {
        this.mMaxHysteresisThresh = maxHysteresisThreshold;
        this.mMinHysteresisThresh = minHysteresisThreshold;
        this.mKernelSize = gaussianMaskSize;
        this.mSigma = sigmaForGaussianKernel;
        this.performEdgeDilationTwice = performEdgeDilationTwice;
        this.mEdgeExtensionRadius = edgeExtensionRadius;
        CreateArraysParams(aMaxWidth, aMaxHeight, mKernelSize);
      }

      /// <summary>
      /// Source pixel (x + offset.X, y + offset.Y) is averaged into grey cell (x, y); sources
      /// outside the used area are skipped, so those cells keep the zero from ClearArrays.
      /// </summary>
      private unsafe void ReadImageENBAsAverageGray(ExclusiveNativeBuffer aObj, Point offset)
      {
        byte* imagePointer = (byte*)aObj.MemoryPtr;
        Parallel.For(0, aObj.RowsInUse, (y) =>
        {
          long line = y + offset.Y;
          if (line < 0 || line >= aObj.RowsInUse)
            return;

          // The stored row is TopLine plus the row masked by CircularRowsMask; for example TopLine
          // 1000, row 30 and mask 1023 give 1030 & 1023 = 6.
          line = (aObj.TopLine + line) & aObj.CircularRowsMask;
          byte* p = imagePointer + line * aObj.Stride;
          for (long x = 0; x < aObj.ColumnsInUse; x++)
          {
            long realX = x + offset.X;
            if (realX < 0 || realX >= aObj.ColumnsInUse)
              continue;

            // Each pixel is 4 bytes; only the first three are averaged and the fourth is ignored.
            // Example: bytes 30, 60, 91 give 181 / 3.0 = 60.33, truncated to 60 by the byte cast.
            byte* rgbPixelPtr = p + (realX * 4);
            mGreyImage[x, y] = (byte)(((rgbPixelPtr[2]) + (rgbPixelPtr[1]) + (rgbPixelPtr[0])) / 3.0);
          }
        });
      }

      /// <summary>
      /// Samples a 2D Gaussian into mKernel, scales it so the smallest (corner) entry rounds to
      /// about 1, and copies the rounded values into mGaussianKernel, returning their sum as
      /// Weight. The loops span N/2 each side of the centre, so they fill an N×N array exactly only
      /// for odd N.
      /// </summary>
      private void GenerateGaussianKernel(int N, float S, out int Weight)
      {
        float a = S;
        float pi = (float)Math.PI;
        int i, j;
        int n = N;
        // c1 is 1/(2πσ²) and c2 is 2σ²; the int exponent numerator is divided by the float c2, so
        // no integer truncation occurs.
        float c1 = 1.0f / (2.0f * pi * a * a);
        float c2 = 2.0f * a * a;
        float min = 1000.0f;

        for (i = -n / 2; i <= n / 2; i++)
        {
          for (j = -n / 2; j <= n / 2; j++)
          {
            //Gaussian kernel formula

            mKernel[n / 2 + i, n / 2 + j] = c1 * (float)Math.Exp(-(i * i + j * j) / c2);
            if (mKernel[n / 2 + i, n / 2 + j] < min)
            {
              min = mKernel[n / 2 + i, n / 2 + j];
            }
          }
        }
        // Worked example for N = 5, σ = 1: the corner is about 0.002915, so the multiplier is
        // (int)343.05 = 343; the centre 0.1592 becomes 55, the corner 1, and the 25 weights sum to
        // 331.
        int multiplierToConvert = (int)(1.0f / min);
        int sum = 0;
        // Scaling is applied only when the smallest value is a positive fraction; otherwise the
        // raw values are rounded as they are.
        if (min > 0.0f && min < 1.0f)
        {
          for (i = -n / 2; i <= n / 2; i++)
          {
            for (j = -n / 2; j <= n / 2; j++)
            {
              mKernel[n / 2 + i, n / 2 + j] = (float)Math.Round(mKernel[n / 2 + i, n / 2 + j] * multiplierToConvert, 0);
              mGaussianKernel[n / 2 + i, n / 2 + j] = (int)mKernel[n / 2 + i, n / 2 + j];
              sum += mGaussianKernel[n / 2 + i, n / 2 + j];
            }
          }
        }
        else
        {
          sum = 0;
          for (i = -n / 2; i <= n / 2; i++)
          {
            for (j = -n / 2; j <= n / 2; j++)
            {
              mKernel[n / 2 + i, n / 2 + j] = (float)Math.Round(mKernel[n / 2 + i, n / 2 + j], 0);
              mGaussianKernel[n / 2 + i, n / 2 + j] = (int)mKernel[n / 2 + i, n / 2 + j];
              sum += mGaussianKernel[n / 2 + i, n / 2 + j];
            }
          }
        }
        Weight = sum;
      }

      private void GaussianFilter(byte[,] Data, int[,] Output)
      {
        GenerateGaussianKernel(mKernelSize, mSigma, out mKernelWeight);
        int Limit = mKernelSize / 2;

        // Only pixels at least Limit from every edge are filtered, so the kernel never reads
        // outside the used area; dividing by the weight and rounding keeps the result in the grey
        // range.
        Parallel.For(Limit, mUsedWidth - Limit, (i) =>
        {
          for (int j = Limit; j < mUsedHeight - Limit; j++)
          {
            float sum = 0;
            for (int a = -Limit; a <= Limit; a++)
            {
              for (int b = -Limit; b <= Limit; b++)
              {
                sum += Data[i + a, j + b] * mGaussianKernel[Limit + a, Limit + b];
              }
            }
            Output[i, j] = (int)Math.Round(sum / mKernelWeight);
          }
        });
      }

      private void Differentiate(int[,] Data, int[,] Filter, float[,] Output)
      {
        int Fw = Filter.GetLength(0);
        int Fh = Filter.GetLength(1);

        Parallel.For(Fw / 2, mUsedWidth - Fw / 2, (i) =>
        {
          for (int j = Fh / 2; j < mUsedHeight - Fh / 2; j++)
          {
            float sum = 0;
            for (int a = -Fw / 2; a <= Fw / 2; a++)
            {
              for (int b = -Fh / 2; b <= Fh / 2; b++)
              {
                sum += Data[i + a, j + b] * Filter[Fw / 2 + a, Fh / 2 + b];
              }
            }
            Output[i, j] = sum;
          }
        });
      }

      private static float Differentiate(int[,] Data, int i, int j, int[,] Filter)
      {
        int Fw = Filter.GetLength(0);
        int Fh = Filter.GetLength(1);

        float sum = 0;
        for (int a = -Fw / 2; a <= Fw / 2; a++)
        {
          for (int b = -Fh / 2; b <= Fh / 2; b++)
          {
            sum += Data[i + a, j + b] * Filter[Fw / 2 + a, Fh / 2 + b];
          }
        }
        return sum;
      }

      /// <summary>
      /// Canny edge detection then join with aEdgeImageByte
      /// </summary>
      /// <param name="aInputBuffer">input source image buffer</param>
      /// <param name="aEdgeImageByte">result image buffer</param>
      public void AddDetectedCannyEdges(ExclusiveNativeBuffer aInputBuffer, ExclusiveNativeBuffer aEdgeImageByte, ExclusiveNativeBuffer tempBuf1, ExclusiveNativeBuffer tempBuf2, Point offset = new Point())
      {
        //detect edges and fill mEdgeMapRGB
        DetectCannyEdges(aInputBuffer, offset);

        // tempBuf2 is only scratch for FillImageMap, so it takes the input's size here; tempBuf1
        // gets its size from EdgeMapToExcusiveNativeBuffer.
        tempBuf2.ColumnsInUse = aInputBuffer.ColumnsInUse;
        tempBuf2.RowsInUse = aInputBuffer.RowsInUse;

        FillImageMap(tempBuf1, tempBuf2);

        // Bitwise AND keeps only pixels nonzero in both images; both are walked with
        // aEdgeImageByte's stride and size, so tempBuf1 must share that layout.
        And(tempBuf1.MemoryPtr, aEdgeImageByte.MemoryPtr, aEdgeImageByte.Stride, aEdgeImageByte.ColumnsInUse,
          aEdgeImageByte.RowsInUse);
      }

      public static unsafe void And(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
      {
        byte* ptrLineStartSrc = (byte*)sourceImagePointer;
        byte* ptrLineStartDst = (byte*)targetImagePointer;

        Parallel.For(0, height, (y) =>
        {
          byte* pSrc = ptrLineStartSrc + y * stride;
          byte* pDst = ptrLineStartDst + y * stride;

          for (int x = 0; x < width; x++)
          {
            *pDst = (byte) (*pDst & *pSrc);
            pSrc++;
            pDst++;
          }
        });
      }

      public void DetectCannyEdges(ExclusiveNativeBuffer aInputBuffer, ExclusiveNativeBuffer aEdgeImageByte, ExclusiveNativeBuffer aEdgeImageDWord, Point offset = new Point())
      {
        //detect edges and fill mEdgeMapRGB
        DetectCannyEdges(aInputBuffer, offset);

        // The DWord buffer serves as morphology scratch inside FillImageMap and receives the final
        // result only through CopyTo32Gray, which therefore has to come last.
        aEdgeImageByte.ColumnsInUse = aEdgeImageDWord.ColumnsInUse = aInputBuffer.ColumnsInUse;
        aEdgeImageByte.RowsInUse = aEdgeImageDWord.RowsInUse = aInputBuffer.RowsInUse;

        //set base on detect edges from mEdgeMapRGB
        FillImageMap(aEdgeImageByte, aEdgeImageDWord);

        aEdgeImageByte.CopyTo32Gray(aEdgeImageDWord);
      }

      /// <summary>
      /// Copies mEdgeMapRGB into aEdgeImageByte, runs one BinaryMorphology pass into erosionBuffer
      /// and one back with the value arguments swapped, using a 5×5 square or 10×10 when
      /// performEdgeDilationTwice is set; the result ends in aEdgeImageByte.
      /// </summary>
      void FillImageMap(ExclusiveNativeBuffer aEdgeImageByte, ExclusiveNativeBuffer erosionBuffer)
      {
        EdgeMapToExcusiveNativeBuffer(mEdgeMapRGB, aEdgeImageByte);

        //remove noice
        Size itemcooser = new Size(performEdgeDilationTwice ? 10 : 5, performEdgeDilationTwice ? 10 : 5);

        m_erosionTaskUnmanaged.Process(aEdgeImageByte.MemoryPtr, aEdgeImageByte.Stride,
          new Size(aEdgeImageByte.ColumnsInUse, aEdgeImageByte.RowsInUse),
          new Rectangle(0, 0, aEdgeImageByte.ColumnsInUse, aEdgeImageByte.RowsInUse),
          erosionBuffer.MemoryPtr,
          itemcooser, 255, 0);

        m_dilationTaskUnmanaged.Process(erosionBuffer.MemoryPtr, erosionBuffer.Stride,
          new Size(erosionBuffer.ColumnsInUse, erosionBuffer.RowsInUse),
          new Rectangle(0, 0, erosionBuffer.ColumnsInUse, erosionBuffer.RowsInUse),
          aEdgeImageByte.MemoryPtr,
          itemcooser, 0, 255);

        if (mEdgeExtensionRadius > 0)
        {
          // The square side is 2r + 1, so radius 2 gives 5×5.
          Size item2cooser = new Size((this.mEdgeExtensionRadius * 2) + 1, (this.mEdgeExtensionRadius * 2) + 1);
          // The current result is copied into erosionBuffer so it can serve as the source while
          // aEdgeImageByte receives the output.
          ExclusiveNativeBuffer.CloneData(aEdgeImageByte, erosionBuffer);
          m_erosionTaskUnmanaged.Process(erosionBuffer.MemoryPtr, aEdgeImageByte.Stride,
            new Size(aEdgeImageByte.ColumnsInUse, aEdgeImageByte.RowsInUse),
            new Rectangle(0, 0, aEdgeImageByte.ColumnsInUse, aEdgeImageByte.RowsInUse),
            aEdgeImageByte.MemoryPtr,
            item2cooser, 255, 0);
        }
      }

      /// <summary>
      /// All work arrays are cleared first; otherwise edges from an earlier run would remain in
      /// mEdgeMapRGB and Travers would stop at pixels visited in that run.
      /// </summary>
      private void DetectCannyEdges(ExclusiveNativeBuffer aInputBuffer, Point offset)
      {
        ClearArrays();

        mUsedWidth = aInputBuffer.ColumnsInUse;
        mUsedHeight = aInputBuffer.RowsInUse;

        mGreyImage = mTempByte;

        ReadImageENBAsAverageGray(aInputBuffer, offset);
        DetectCannyEdgesStep(mEdgeMapRGB);
      }

      protected void DetectCannyEdgesStep(byte[,] aEdgeMap)
      {
        if (aEdgeMap == null)
        {
          throw new ArgumentNullException(nameof(aEdgeMap));
        }

        //Apply Gaussian filter to smooth the image. Produce a
        //blur image, with each pixel smoothened
        mFilteredImage = mTempInt;
        GaussianFilter(mGreyImage, mFilteredImage);

        //Apply differention to obtain the magnitude (gradient)
        int[,] Kx = new int[,] { { 1, 0, -1 }, { 1, 0, -1 }, { 1, 0, -1 } };
        // Only the sizes of Kx and Ky are used, and they add a one-pixel border inside the
        // unfiltered Gaussian border. gradientX below
        // is a difference along j and gradientY along i. The suppression sectors compare
        // neighbours to match.
        int[,] Ky = new int[,] { { 1, 1, 1 }, { 0, 0, 0 }, { -1, -1, -1 } };

        int Fw = Math.Max(Kx.GetLength(0), Ky.GetLength(0));
        int Fh = Math.Max(Kx.GetLength(1), Ky.GetLength(1));

        // Gradients start one pixel further in than the Gaussian border, so every neighbour read
        // lies in smoothed data.
        Parallel.For(Fw / 2 + mKernelSize / 2, mUsedWidth - Fw / 2 - mKernelSize / 2, (i) =>
        {
          for (int j = Fh / 2 + mKernelSize / 2; j < mUsedHeight - Fh / 2 - mKernelSize / 2; j++)
          {
            float gradientX = mFilteredImage[i - 1, j - 1] + mFilteredImage[i, j - 1] + mFilteredImage[i + 1, j - 1] -
                              mFilteredImage[i - 1, j + 1] - mFilteredImage[i, j + 1] - mFilteredImage[i + 1, j + 1];
            float gradientY = mFilteredImage[i - 1, j - 1] + mFilteredImage[i - 1, j] + mFilteredImage[i - 1, j + 1] -
                              mFilteredImage[i + 1, j - 1] - mFilteredImage[i + 1, j] - mFilteredImage[i + 1, j + 1];

            // A zero horizontal difference would divide by zero, so the angle is set to 90
            // directly. Example: gradientX 3 and gradientY 3 give atan(1) = 45 degrees and
            // magnitude about 4.24.
            if (gradientX == 0)
            {
              mTangent[i, j] = 90;
            }
            else
            {
              mTangent[i, j] = (float)(Math.Atan((float)gradientY / (float)gradientX) * (180.0 / Math.PI));
            }
            mGradient[i, j] = (float)Math.Sqrt(gradientX * gradientX + gradientY * gradientY);
          }
        });

        // The grey image is no longer needed, so mTempByte is zeroed and reused for point classes;
        // its border stays 0 because suppression writes only inside Limit.
        System.Array.Clear(mTempByte, 0, mTempByte.Length);
        mEdgePoints = mTempByte;

        //Apply Non-max suppression
        int Limit = mKernelSize / 2;
        Parallel.For(Limit, mUsedWidth - Limit, (i) =>
        {
          for (int j = Limit; j < mUsedHeight - Limit; j++)
          {
            //variables declaration
            float current = (int)mGradient[i, j];
            float tangent = mTangent[i, j];

            // A pixel survives only if it is not below either neighbour on the line for its angle
            // sector: around 0 degrees it compares along j, around ±90 along i, and the diagonal
            // sectors compare opposite diagonals.
            if ((-22.5 < tangent && tangent <= 22.5) || (157.5 < tangent && tangent <= -157.5))
            {
              if (mGradient[i, j] < mGradient[i, j + 1] || mGradient[i, j] < mGradient[i, j - 1])
              {
                current = 0;
              }
            }

            if ((-112.5 < tangent && tangent <= -67.5) || (67.5 < tangent && tangent <= 112.5))
            {
              if (mGradient[i, j] < mGradient[i + 1, j] || mGradient[i, j] < mGradient[i - 1, j])
              {
                current = 0;
              }
            }

            if ((-67.5 < tangent && tangent <= -22.5) || (112.5 < tangent && tangent <= 157.5))
            {
              if (mGradient[i, j] < mGradient[i + 1, j - 1] || mGradient[i, j] < mGradient[i - 1, j + 1])
              {
                current = 0;
              }
            }

            if ((-157.5 < tangent && tangent <= -112.5) || (67.5 >= tangent && tangent > 22.5))
            {
              if (mGradient[i, j] < mGradient[i + 1, j + 1] || mGradient[i, j] < mGradient[i - 1, j - 1])
              {
                current = 0;
              }
            }

            // With thresholds 20 and 10, a surviving magnitude of 25 becomes strong (1), 15 weak
            // (2), and 5 stays 0.
            if (current >= mMaxHysteresisThresh)
            {
              mEdgePoints[i, j] = 1;
            }
            if (current < mMaxHysteresisThresh && current >= mMinHysteresisThresh)
            {
              mEdgePoints[i, j] = 2;
            }
          }
        });
        //Apply hysterisis
        HysterisisThresholding(mEdgePoints, aEdgeMap);
      }

      /// <summary>
      /// Marks strong points 255, then walks from each strong point through weak neighbours,
      /// setting each reached weak point to 255; weak points that are never reached stay 0.
      /// </summary>
      private void HysterisisThresholding(byte[,] Edges, byte[,] aEdgeMap)
      {
        int Limit = mKernelSize / 2;

        Parallel.For(Limit, mUsedWidth - Limit, (i) =>
        {
          for (int j = Limit; j <= mUsedHeight - 1 - Limit; j++)
          {
            if (Edges[i, j] == 1)
            {
              aEdgeMap[i, j] = 255;
            }
          }
        });

        // This pass runs sequentially because Travers reads and writes mVisitedMap and the edge
        // map at neighbouring pixels.
        for (int i = Limit; i < mUsedWidth - Limit; i++)
        {
          for (int j = Limit; j <= mUsedHeight - 1 - Limit; j++)
          {
            if (Edges[i, j] == 1)
            {
              aEdgeMap[i, j] = 255;
              Travers(aEdgeMap, i, j);
              mVisitedMap[i, j] = 255;
            }
          }
        }
      }

      /// <summary>
      /// Follows only the first weak neighbour found, in this fixed order. Each pixel is marked
      /// visited on entry so no pixel is entered twice. Weak points exist only inside the border, so the
      /// neighbour reads stay in the array.
      /// </summary>
      private void Travers(byte[,] mEdgeMap, int X, int Y)
      {
        if (mVisitedMap[X, Y] == 255)
        {
          return;
        }
        mVisitedMap[X, Y] = 255;
        if (mEdgePoints[X + 1, Y] == 2)
        {
          mEdgeMap[X + 1, Y] = 255;
          Travers(mEdgeMap, X + 1, Y);
          return;
        }

        if (mEdgePoints[X + 1, Y - 1] == 2)
        {
          mEdgeMap[X + 1, Y - 1] = 255;
          Travers(mEdgeMap, X + 1, Y - 1);
          return;
        }

        if (mEdgePoints[X, Y - 1] == 2)
        {
          mEdgeMap[X, Y - 1] = 255;
          Travers(mEdgeMap, X, Y - 1);
          return;
        }

        if (mEdgePoints[X - 1, Y - 1] == 2)
        {
          mEdgeMap[X - 1, Y - 1] = 255;
          Travers(mEdgeMap, X - 1, Y - 1);
          return;
        }

        if (mEdgePoints[X - 1, Y] == 2)
        {
          mEdgeMap[X - 1, Y] = 255;
          Travers(mEdgeMap, X - 1, Y);
          return;
        }

        if (mEdgePoints[X - 1, Y + 1] == 2)
        {
          mEdgeMap[X - 1, Y + 1] = 255;
          Travers(mEdgeMap, X - 1, Y + 1);
          return;
        }

        if (mEdgePoints[X, Y + 1] == 2)
        {
          mEdgeMap[X, Y + 1] = 255;
          Travers(mEdgeMap, X, Y + 1);
          return;
        }

        if (mEdgePoints[X + 1, Y + 1] == 2)
        {
          mEdgeMap[X + 1, Y + 1] = 255;
          Travers(mEdgeMap, X + 1, Y + 1);
        }
      }

      /// <summary>
      /// Writes one byte per pixel, row by row at the buffer's stride, with 0 kept and any nonzero
      /// value turned into 0xFF, then records the used size on the buffer.
      /// </summary>
      public unsafe void EdgeMapToExcusiveNativeBuffer(byte[,] aEdgeMap, ExclusiveNativeBuffer aBufferByte)
      {
        if (aBufferByte == null)
        {
          throw new ArgumentNullException(nameof(aBufferByte));
        }
        //copy data from Canny to NativeBuffer to display
        byte* ptrBaseByte = (byte*)aBufferByte.MemoryPtr;
        Parallel.For(0, mUsedHeight, j =>
        {
          byte* pByte = ptrBaseByte + j * aBufferByte.Stride;
          for (int i = 0; i < mUsedWidth; i++)
          {
            // ~0 is the int -1, which becomes 0xFFFFFFFF as uint and 0xFF after the byte cast.
            uint bit = (uint)(aEdgeMap[i, j] == 0 ? 0 : ~0); //0 of FF
            *pByte = (byte)bit;
            pByte++;
          }
        });

        aBufferByte.RowsInUse = mUsedHeight;
        aBufferByte.ColumnsInUse = mUsedWidth;
      }
    }
  }
