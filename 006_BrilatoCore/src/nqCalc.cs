/*
 * Reduces packed 32-bit camera frames to grid-block channel sums, builds per-block tolerance bands
 * from a reference frame, labels grid cells with lane and image number, and compares live sums
 * with the bands to produce a byte defect mask and per-image, per-lane counts.
 * CalculateDefectImageChannels needs the live sums and both bands on the same grid, plus the zone
 * map from CalculateInspectionZones, which also rebuilds the static lane tables shared through
 * nqCalc's public fields. LaneDefects accumulates per-lane blob counts over recent repeats to flag
 * lanes. nqFlaggedEnumEditor and nqWrappedEnumAttribute let a property grid edit flag enums,
 * including ones stored as strings.
 */
namespace Brilato.Core
{
    using Native;
    using NLog;
    using JalbeNix.ServiceRegistry;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Linq;
    using TubeContracts.Configuration;
    using TubeContracts.Inspection;
    using TubeContracts.Inspection.Buffers;
    using TubeInterop;
    using TubeSystem;
    using ImageUI;

    public static class nqCalc
    {
        /// <summary>
        /// Looks up the web-viewing settings in the service registry on every read; the as-cast
        /// gives null when the stored object doesn't implement the interface.
        /// </summary>
        private static TubeContracts.Configuration.IWebViewingSettings WebViewingSetting
        {
            get
            {
                return ServiceExtensions.Settings[SettingsType.WebViewing] as TubeContracts.Configuration.IWebViewingSettings;                              
            }
        }

        /// <summary>
        /// Holds the inspection-settings object found when the class is first initialised. The
        /// subsampling factors, coarse/fine flags, exclusion radius and reference repeat count are
        /// all read through it, and a different object put in the registry later is not seen here.
        /// </summary>
        static IInspectionSettings m_InspectionSettings = ServiceExtensions.Settings[SettingsType.Inspection] as IInspectionSettings;
        
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lane start table rebuilt by CalculateInspectionZones: row i holds lane i's first grid
        /// column and its Index, and the extra last row holds one past the rightmost enabled
        /// column, closing the final lane's span.
        /// </summary>
        public static int[,] lanes;
        /// <summary>
        /// One entry per grid column: the Index plus one of the lane whose span contains the
        /// column, or 0 for columns outside every span.
        /// </summary>
        public static byte[] lanesColumn2Index;
        /// <summary>
        /// Copy of lanesColumn2Index with the columns inside the exclusion margin at each lane edge
        /// set to 0.
        /// </summary>
        public static byte[] lanesColumn2IndexMask;
        /// <summary>
        /// Starting row of each image within a lane, plus a final entry equal to the row count,
        /// filled by InitImages.
        /// </summary>
        public static int[] images;
        /// <summary>
        /// Replaced with a fresh instance, sized to the lane count, on each
        /// CalculateInspectionZones call, so earlier queue contents are dropped.
        /// </summary>
        public static LaneDefects laneDefects;

        /// <summary>
        /// Unpacks the tuple into its three channel buffers and forwards to the overload below.
        /// </summary>
        public static void CalculateLiveAverageChannels(int aRegX, int aRegY, ExclusiveNativeBuffer aInBuffer, 
                                                        ExclusiveNativeBufferRGBTuple aOutLiveAverageBuffer,                                                 
                                                        int aGridSizeX, int aGridSizeY)
        {
            CalculateLiveAverageChannels(aRegX, aRegY, aInBuffer,
                                         aOutLiveAverageBuffer.R,
                                         aOutLiveAverageBuffer.G,
                                         aOutLiveAverageBuffer.B,
                                         aGridSizeX, aGridSizeY);
        }

        /// <summary>
        /// Reduces the circular input buffer to one value per gridX by gridY block and per channel;
        /// each output value is the block's sum, not divided by the cell count. Output column x
        /// covers input columns p to p+gridX-1 shifted by aRegX, and output row liveAverageY covers
        /// input rows ysize to ysize+gridY-1 counted from the buffer's top line.
        /// </summary>
        public unsafe static void CalculateLiveAverageChannels(int aRegX, int aRegY,
                                                               ExclusiveNativeBuffer aInBuffer,
                                                               ExclusiveNativeBuffer aOutLiveAverageRedBuffer,
                                                               ExclusiveNativeBuffer aOutLiveAverageGreenBuffer,
                                                               ExclusiveNativeBuffer aOutLiveAverageBlueBuffer,
                                                               int aGridSizeX, int aGridSizeY)
        {                                        
            int ysize, p, i;
            int inWidth, inRows, liveAverageWidth;            
            int pixelA, repeats;
            int x = 0, liveAverageY = 0;
                                    
            // The passed vertical offset is discarded; rows always start at the buffer's top line.
            aRegY = 0;
            inWidth = aInBuffer.Width;
            inRows = aInBuffer.RowsInUse;
            liveAverageWidth = aOutLiveAverageRedBuffer.Width;

            //Intptr to the beginning of the memory
            IntPtr inbdata = aInBuffer.MemoryPtr;
            IntPtr livebdata = aOutLiveAverageRedBuffer.MemoryPtr;
            IntPtr livegdata = aOutLiveAverageGreenBuffer.MemoryPtr;
            IntPtr livebbdata = aOutLiveAverageBlueBuffer.MemoryPtr;
            
            int* inBdataptr = (int*)inbdata.ToPointer();
            int* liveRdataptr = (int*)livebdata.ToPointer();
            int* liveGdataptr = (int*)livegdata.ToPointer();
            int* liveBdataptr = (int*)livebbdata.ToPointer();

            // CircularRowsMask wraps row numbers around the ring, and adding topLine before
            // masking makes row 0 the oldest valid row. Example: mask 1023, topLine 1020, row 6
            // maps to physical row 1026 & 1023 = 2.
            int mask = (int)aInBuffer.CircularRowsMask;
            long topLine = aInBuffer.TopLine;

            liveAverageY = 0;


            // The strict comparison also skips a block that would end exactly at the last row: 100
            // rows with gridY 10 gives starts 0 to 80, so nine output rows, and input rows 90-99
            // are unused. The column loop behaves the same way.
            for (ysize = 0; ysize < (inRows - aGridSizeY); ysize += aGridSizeY)
            {
                x = 0;
                for (p = 0; p < (inWidth - aGridSizeX); p += aGridSizeX)
                {
                    var rx = p + aRegX;

                    int sumR = 0, sumG = 0, sumB = 0;

                    // Blocks whose shifted start falls outside the input keep zero sums but are
                    // still written, so the output column count does not depend on aRegX.
                    if (rx >= 0 && rx < inWidth - aGridSizeX)
                    {
                        for (i = 0; i < aGridSizeY; i++)
                        {
                            int* inoffrow = inBdataptr + (inWidth * ((ysize + i + (int)topLine) & mask));

                            for (repeats = 0; repeats < aGridSizeX; repeats++)
                            {
                                pixelA = inoffrow[rx + repeats];
                                // The low byte accumulates into sumR and bits 16-23 into sumB, and
                                // the writes below swap them back, so the red plane ends up with
                                // bits 16-23 and the blue plane with the low byte, the same
                                // channel split CalculateMinMaxOnCurrentBufferChannels uses.
                                sumR += pixelA & 0xff; // B
                                sumG += (pixelA >> 8) & 0xff; // G
                                sumB += (pixelA >> 16) & 0xff; // R
                            }
                        }
                    }
                    
                    // Output rows are addressed with the red buffer's width for all three planes,
                    // so the green and blue buffers must be at least as wide.
                    int* liverow = (liveRdataptr + (liveAverageY * liveAverageWidth));
                    int* liverowg = (liveGdataptr + (liveAverageY * liveAverageWidth));
                    int* liverowb = (liveBdataptr + (liveAverageY * liveAverageWidth));
                        
                    liverow[x] = sumB;
                    liverowg[x] = sumG;
                    liverowb[x] = sumR;

                    x++;
                }
                liveAverageY++;
            }
            // ColumnsInUse and RowsInUse record the block grid just produced;
            // CalculateDefectImageChannels bounds its scan with them.
            aOutLiveAverageRedBuffer.ColumnsInUse = x; 
            aOutLiveAverageRedBuffer.RowsInUse = liveAverageY;

            aOutLiveAverageGreenBuffer.ColumnsInUse = x;
            aOutLiveAverageGreenBuffer.RowsInUse = liveAverageY;

            aOutLiveAverageBlueBuffer.ColumnsInUse = x;
            aOutLiveAverageBlueBuffer.RowsInUse = liveAverageY;
        }
                
        /// <summary>
        /// Builds two profiles of a non-circular reference buffer: per-column sums over twice
        /// aCameraRepeatHeight rows, and per-row sums over RepeatsInReferenceImage repeats, both
        /// starting aGridSizeY rows down and aHistogramX columns in. aHistogramColorMask is applied
        /// to each channel after shifting. aHistogramRefXData needs aHistogramW entries and
        /// aHistogramRefYData needs repeats times aCameraRepeatHeight entries.
        /// </summary>
        public unsafe static void CalculateHistogramOnReference(IExclusiveNativeBuffer aBuffer,
                                                                int aHistogramX, int aHistogramW, int aCameraRepeatHeight,
                                                                int aHistogramColorMask,
                                                                int[] aHistogramRefXData, int[] aHistogramRefYData, int aGridSizeY)
        {
            IntPtr bufferptr = aBuffer.MemoryPtr;

            int* datap = (int*)bufferptr.ToPointer();
            int sumrow;                        
            int repeats;

            for (int x = 0; x < aHistogramW; x++)
            {
                sumrow = 0;
                for (int y = 0; y < aCameraRepeatHeight * 2; y++)
                {
                    int bufferOffset = ((y + aGridSizeY) * aBuffer.Width) + x + aHistogramX;
                    int pixel = datap[bufferOffset];

                    int b = pixel & aHistogramColorMask;
                    int g = (pixel >> 8) & aHistogramColorMask;
                    int r = (pixel >> 16) & aHistogramColorMask;

                    // Each pixel adds at most three times the mask value, e.g. 765 with mask 0xff.
                    sumrow += r + g + b;
                }
                aHistogramRefXData[x] = sumrow;
            }

            // The row profile length comes from the settings rather than a parameter, so the
            // buffer must hold that many repeat heights plus aGridSizeY rows.
            repeats = m_InspectionSettings.RepeatsInReferenceImage;

            for (int y = 0; y < repeats * aCameraRepeatHeight; y++)
            {
                sumrow = 0;
                for (int x = 0; x < aHistogramW; x++)
                {
                    int bufferOffset = ((y + aGridSizeY) * aBuffer.Width) + x + aHistogramX;
                    int pixel = datap[bufferOffset];

                    int b = pixel & aHistogramColorMask;
                    int g = (pixel >> 8) & aHistogramColorMask;
                    int r = (pixel >> 16) & aHistogramColorMask;

                    sumrow += r + g + b;
                }
                aHistogramRefYData[y] = sumrow;
            }
        }

        /// <summary>
        /// Turns a reference image into per-block lower and upper bounds for each channel, laid out
        /// on the same grid as the live sums. Each bound is the block sum scaled by one minus or
        /// one plus the colour tolerance, then widened by a fixed light tolerance;
        /// CalculateDefectImageChannels flags live sums outside the band.
        /// </summary>
        public unsafe static void CalculateMinMaxOnCurrentBufferChannels(ExclusiveNativeBuffer aBuffer, 
                                                                        ExclusiveNativeBufferGrRGBTuple aMinReferenceBuffer,
                                                                        ExclusiveNativeBufferGrRGBTuple aMaxReferenceBuffer,
                                                                        int aGridSizeX, int aGridSizeY,
                                                                        double aLightToleranceRed, double aLightToleranceGreen, double aLightToleranceBlue, bool aUniformLightToleranceScale,
                                                                        double aColorToleranceRed, double aColorToleranceGreen, double aColorToleranceBlue)
        {
            // Light tolerances are fractions of 255. With the uniform scale on, they are
            // multiplied by the block's cell count so they compare with block sums: gridX = gridY
            // = 4 and tolerance 0.1 give (int)(0.1*255*16) = 408; without it, (int)25.5 = 25.
            double divisor = aUniformLightToleranceScale ? (aGridSizeX * aGridSizeY * 1.0) : 1;
            int reference_width = aBuffer.Width;
            int buffer_width = aMinReferenceBuffer.R.Width;
            int ltb = (int)(aLightToleranceBlue * 255 * divisor);
            int ltg = (int)(aLightToleranceGreen * 255 * divisor);
            int ltr = (int)(aLightToleranceRed * 255 * divisor);

            int ypadding = 0;
            int xpadding = 0;
            int liverows = 0;

            liverows = aBuffer.RowsInUse;

            // Clamping to Height minus gridY keeps the last block's rows inside the buffer, since
            // this loop reads rows linearly without the circular mask.
            if (liverows >= aBuffer.Height - aGridSizeY)
            {
                liverows = (aBuffer.Height - aGridSizeY);
            }

            IntPtr referencebdataptr = aBuffer.MemoryPtr;
            IntPtr minReferenceBdataptrR = aMinReferenceBuffer.R.MemoryPtr;
            IntPtr minReferenceBdataptrG = aMinReferenceBuffer.G.MemoryPtr;
            IntPtr minReferenceBdataptrB = aMinReferenceBuffer.B.MemoryPtr;
            IntPtr maxReferenceBdataptrR = aMaxReferenceBuffer.R.MemoryPtr;
            IntPtr maxReferenceBdataptrG = aMaxReferenceBuffer.G.MemoryPtr;
            IntPtr maxReferenceBdataptrB = aMaxReferenceBuffer.B.MemoryPtr;

            int* refrencedataptr = (int*)referencebdataptr.ToPointer();
            int* minReferencedataptrR = (int*)minReferenceBdataptrR.ToPointer();
            int* minReferencedataptrG = (int*)minReferenceBdataptrG.ToPointer();
            int* minReferencedataptrB = (int*)minReferenceBdataptrB.ToPointer();
            int* maxReferencedataptrR = (int*)maxReferenceBdataptrR.ToPointer();
            int* maxReferencedataptrG = (int*)maxReferenceBdataptrG.ToPointer();
            int* maxReferencedataptrB = (int*)maxReferenceBdataptrB.ToPointer();

            int xsize_w = 0;
            int ysize_h = 0;

            ypadding = 0;
            xpadding = 0;

            // This loop stops at ysize < liverows while the live loop stops at ysize < rows -
            // gridY, so the two row counts can differ by one; CalculateDefectImageChannels takes
            // the smaller count.
            for (int ysize = 0; ysize < liverows; ysize += aGridSizeY)
            {
                xsize_w = 0;
                for (int xsize = 0; xsize < (aBuffer.Width - aGridSizeX); xsize += aGridSizeX)
                {
                    int pixelA = 0;

                    double sumR = 0, sumG = 0, sumB = 0;
                    double avgR, avgG, avgB;

                    for (int i = 0; i < (aGridSizeY); i++)
                    {
                        int* refrow = refrencedataptr + ((ysize + i) * reference_width) + (xsize);
                        for (int repeats = 0; repeats < (aGridSizeX); repeats++)
                        {
                            pixelA = refrow[repeats];
                            sumR += (pixelA >> 16) & 0xff; // grabbing this way prevents negative values being returned.
                            sumG += (pixelA >> 8) & 0xff;
                            sumB += pixelA & 0xff;
                        }
                    }
                                        
                    // The bands are built from raw block sums, the same unit
                    // CalculateLiveAverageChannels produces.
                    avgR = sumR;
                    avgG = sumG;
                    avgB = sumB;

                    // Min - Allow for couple images different in case purple hasn't been cleaned off.
                    int minb = (int)(avgB * (1 - aColorToleranceBlue)) - ltb;
                    // Example for any channel: block sum 1600, colour tolerance 0.2 and light
                    // tolerance 408 give a band from 1280 - 408 = 872 to 1920 + 408 = 2328. The
                    // minimum can go negative for dark blocks, and then no live sum can fall below
                    // it.
                    int ming = (int)(avgG * (1 - aColorToleranceGreen)) - ltg;
                    int minr = (int)(avgR * (1 - aColorToleranceRed)) - ltr;

                    // Max
                    int maxb = (int)(avgB * (1 + aColorToleranceBlue)) + ltb;
                    int maxg = (int)(avgG * (1 + aColorToleranceGreen)) + ltg;
                    int maxr = (int)(avgR * (1 + aColorToleranceRed)) + ltr;

                    // ypadding and xpadding stay 0, so the block at (xsize/gridX, ysize/gridY)
                    // lands at that same row and column of each output plane.
                    int* minrowR = minReferencedataptrR + ((ypadding + (ysize / aGridSizeY)) * buffer_width);
                    int* minrowG = minReferencedataptrG + ((ypadding + (ysize / aGridSizeY)) * buffer_width);
                    int* minrowB = minReferencedataptrB + ((ypadding + (ysize / aGridSizeY)) * buffer_width);
                    int* maxrowR = maxReferencedataptrR + ((ypadding + (ysize / aGridSizeY)) * buffer_width);
                    int* maxrowG = maxReferencedataptrG + ((ypadding + (ysize / aGridSizeY)) * buffer_width);
                    int* maxrowB = maxReferencedataptrB + ((ypadding + (ysize / aGridSizeY)) * buffer_width);

                    minrowR[xpadding + (xsize / aGridSizeX)] = minr;
                    minrowG[xpadding + (xsize / aGridSizeX)] = ming;
                    minrowB[xpadding + (xsize / aGridSizeX)] = minb;
                    maxrowR[xpadding + (xsize / aGridSizeX)] = maxr;
                    maxrowG[xpadding + (xsize / aGridSizeX)] = maxg;
                    maxrowB[xpadding + (xsize / aGridSizeX)] = maxb;

                    xsize_w++;
                }
                ysize_h++;
            }
            // Row and column counts record the number of blocks written.
            aMinReferenceBuffer.RowsInUse = ypadding + ysize_h;
            aMaxReferenceBuffer.RowsInUse = ypadding + ysize_h;
            aMinReferenceBuffer.ColumnsInUse = xsize_w + xpadding;
            aMaxReferenceBuffer.ColumnsInUse = xsize_w + xpadding;
        }

        /// <summary>
        /// Builds a height by width table of horizontal shifts: each row gets a left offset
        /// row_left and a right offset row_right, and the shift for column x runs linearly from
        /// row_left at the left edge to row_right at the right edge. Offsets are the given
        /// percentage of the row's distance from the bottom for positive percentages, or from the
        /// top for zero or negative ones.
        /// </summary>
        public static int[,] CalculateSkewLUT(int aWidth, int aHeight, int aLeftPerc, int aRightPerc)
        {
            int[,] lut = new int[aHeight, aWidth];
                        
            float lp = (float)aLeftPerc / 100;
            float rp = (float)aRightPerc / 100;

            int row_left;
            int row_right;

            for (int y = 0; y < aHeight; y++)
            {
                if (lp > 0)
                {
                    // Positive percentage: the offset is largest on the top row and shrinks toward
                    // the bottom, e.g. height 10 and 10% give 1 at y=0 and (int)0.1 = 0 at y=9.
                    // Otherwise the offset grows with y, and Math.Abs makes it positive either
                    // way.
                    row_left = (Math.Abs((int)((aHeight - y) * lp)));
                }
                else
                {
                    row_left = (Math.Abs((int)(y * lp)));
                }

                if (rp > 0)
                {
                    // The right offset is always zero or negative, mirroring the left one.
                    row_right = -Math.Abs((int)((aHeight - y) * rp));
                }
                else
                {
                    row_right = -Math.Abs((int)(y * rp));
                }

                // Calculate each pixel on this line.
                int new_width = aWidth - row_left + row_right;
                // new_width is the span left between the two offsets and scales x into the
                // interpolation.
                for (int x = 0; x < aWidth; x++)
                {
                    // Trace for width 100, height 10, left 10%, right 0%, y=0: row_left=1,
                    // row_right=0, new_width=99; x=0 gives (int)1.005 = 1, x=50 gives (int)0.5 =
                    // 0, x=99 gives 0. The cast truncates toward zero.
                    lut[y, x] = (int)((((float)x - (float)row_left + 0.5f) / new_width) * (-row_left + row_right) + row_left);

                    // A shift that would make x - lut fall outside 0 to width-1 is replaced by 0,
                    // so x=0 in the trace above ends up 0 instead of 1.
                    if (x - lut[y, x] < 0)
                        lut[y, x] = 0;
                    if (x - lut[y, x] > aWidth - 1)
                        lut[y, x] = 0;

                }
            }
            return lut;
        }

        /// <summary>
        /// Fills a grid-resolution map where each cell of an enabled lane holds the row's image
        /// number in bits 5-7 and the lane Index plus one in the low five bits; other cells stay 0.
        /// It also rebuilds the static lanes, lanesColumn2Index, lanesColumn2IndexMask, images and
        /// laneDefects, and returns the first and last columns covered by enabled lanes, both -1
        /// when none is.
        /// </summary>
        public static unsafe void CalculateInspectionZones(ExclusiveNativeBuffer aOutInspectionZonesBuffer,                                                         
                                                           int aRowsInUse, int aColumnsInUse, int aImagesPerLane, int aGridSizeX, ILane[] aLanes, 
                                                           out int leftMost, out int rightMost)
        {
            // One row per lane plus a closing row that is set after the scan.
            lanes = new int[aLanes.Length + 1, 2];

            // Construct an array indicating the beginning of each lane, from right to left.
            for (int i = 0; i < lanes.GetLength(0); i++)
            {
                lanes[i, 0] = aColumnsInUse;     // Effectively positive infinity.
                lanes[i, 1] = i;
            }

            // Clearing first matters because only enabled-lane cells are written below.
            aOutInspectionZonesBuffer.Clear();

            leftMost = -1;
            rightMost = -1;
            int xSkew = 0;
            IntPtr bmdataptr = aOutInspectionZonesBuffer.MemoryPtr;
            int* dataptr = (int*)bmdataptr.ToPointer();

            int xMargin = 0, yMargin = 0;
            // Margins are in grid cells and use integer division: fine inspection with subsampling
            // 2 both ways gives xMargin 2 and yMargin 1, and coarse inspection keeps both at 0.
            // Cells in the margins stay 0.
            if (m_InspectionSettings.UseCoarseInspection)
            {
                xMargin = 0 / m_InspectionSettings.SubsamplingHorizontal;
            }
            else if (m_InspectionSettings.UseFineInspection)
            {
                xMargin = 4 / m_InspectionSettings.SubsamplingHorizontal;
                yMargin = 3 / m_InspectionSettings.SubsamplingVertical;
            }
            InitImages(aRowsInUse, aImagesPerLane);

            // For each row in the buffer
            for (int y = yMargin; y < (aRowsInUse - yMargin); y++)
            {
                // Color of current row is loaded from most significant three bits.
                Color color = Color.FromArgb(((int)Math.Floor(y/((double)aRowsInUse/aImagesPerLane)) << 5) & 0xe0);

                // For each column in the current row
                for (int x = xMargin; x < (aColumnsInUse - xMargin); x++)
                {
                    // For each lane: break when match is found for current row id and lane color, and current column is inside lane x range.
                    for (int i = 0; i < aLanes.Length; i++)
                    {                         
                        // xSkew stays 0, so xx is the column's start in subsampled pixels,
                        // comparable with LeftCam and RightCam divided by the horizontal
                        // subsampling.
                        int xx = (int)(double)(x * aGridSizeX - xSkew);                        
                                                
                        int leftCam = aLanes[i].LeftCam / m_InspectionSettings.SubsamplingHorizontal;
                        int rightCam = aLanes[i].RightCam / m_InspectionSettings.SubsamplingHorizontal;

                        // Example: 120 rows and 4 images per lane give 30 rows per image, so row
                        // 65 is image 2, stored as 2<<5 = 0x40; FromArgb and ToArgb keep that
                        // value as the low byte, and a lane with Index 3 makes the cell 0x44.
                        // Image numbers wrap after 7 because of the 0xe0 mask, Index plus one must
                        // stay below 32 to fit the low bits, and where lanes overlap the later
                        // lane overwrites the cell.
                        if (xx >= leftCam && xx < rightCam && aLanes[i].Enabled)
                        {
                            if (leftMost == -1)
                            {
                                leftMost = x;
                            }

                            *(dataptr + ((y * aOutInspectionZonesBuffer.Width) + x)) = color.ToArgb() | (aLanes[i].Index + 1);
                            if (x > rightMost) rightMost = x;                            
                        }
                        // The start table is updated for disabled lanes too, so they still get
                        // columns in lanesColumn2Index; lanes[i,0] ends as the smallest grid
                        // column inside lane i, or aColumnsInUse if none.
                        if (xx >= leftCam && xx < rightCam)
                        {
                            if (x < lanes[i, 0])
                            {
                                lanes[i, 0] = x;
                                lanes[i, 1] = aLanes[i].Index;
                            }
                        } 
                    }
                }
            }
            aOutInspectionZonesBuffer.RowsInUse = aRowsInUse; 
            aOutInspectionZonesBuffer.ColumnsInUse = aColumnsInUse;

            // Construct the lanesColumn2Index array that store an index for each column (x) assigned to a respective lane index
            lanes[aLanes.Length, 0] = rightMost + 1;
            // LaneDefects gets aRowsInUse as its repeat height and one slot per entry in aLanes,
            // so every slot starts with a one-repeat ring.
            laneDefects = new LaneDefects(aRowsInUse, aLanes.Length);
            lanesColumn2Index = new byte[aColumnsInUse];
            // Each lane's span runs from its own first column to the next entry's first column,
            // the last one ending at rightMost + 1, so the fill relies on aLanes being ordered
            // left to right; a lane whose next entry starts at or before it gets no columns, and
            // columns left of the first lane stay 0. E.g. starts 2 and 10 with rightMost 17 give
            // columns 2-9 and 10-17.
            for (int i = 0; i < aLanes.Length; i++)
            {
                for (int j = lanes[i, 0]; j < lanes[i + 1, 0]; j++)
                {
                    lanesColumn2Index[j] = (byte)(lanes[i, 1] + 1);                
                }
            }

            lanesColumn2IndexMask = (byte[])lanesColumn2Index.Clone();
            // The exclusion radius is scaled by the horizontal subsampling and rounded half up:
            // radius 5 with subsampling 2 gives (int)(2.5 + 0.5) = 3.
            int margin = (int)((double)m_InspectionSettings.LaneIntersectionExclusionRegionRadius / m_InspectionSettings.SubsamplingHorizontal + 0.5);
            for (int i = 0; i < aLanes.Length; i++)
            {
                // Zeroes margin columns at the start and end of each lane span, clipped to the
                // span so a narrow lane can be blanked entirely without touching its neighbour.
                // With span 2-9 and margin 3, columns 2-4 and 7-9 become 0, leaving 5-6.
                for (int j = lanes[i, 0]; j < Math.Min(lanes[i + 1, 0], lanes[i, 0] + margin); j++)
                {
                    lanesColumn2IndexMask[j] = 0;
                }
                for (int j = Math.Max(lanes[i, 0], (lanes[i + 1, 0] - margin)); j < lanes[i + 1, 0]; j++)
                {
                    lanesColumn2IndexMask[j] = 0;
                }
            }
        }

        /// <summary>
        /// Splits the rows into aImagesPerLane equal bands, truncating each start: 100 rows and 3
        /// images give 0, 33, 66 and the closing 100. The extra entry lets band i be read as
        /// images[i] up to images[i+1].
        /// </summary>
        private static void InitImages(int aRowsInUse, int aImagesPerLane)
        {
            images = new int[aImagesPerLane + 1];

            double multi = ((double)aRowsInUse / (double)aImagesPerLane);
            for (int i = 0; i < aImagesPerLane; i++)
            {
                images[i] = (int)(i * multi);
            }
            images[aImagesPerLane] = aRowsInUse;
        }

        /// <summary>
        /// Rotates the map 180 degrees by converting it to a Bitmap and back; the buffer is zeroed
        /// before FromBitmap so it holds only the rotated content. The static lane tables are left
        /// as they were.
        /// </summary>
        public static void RotateInspectionZones(ExclusiveNativeBuffer inspectionZonesBuffer)
        {
            Bitmap bitmap = inspectionZonesBuffer.ToBitmap();//Get a bitmap data of the Native buffer
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);//Rotate the bitmap
            inspectionZonesBuffer.Fill(0);//Clear native buffer
            inspectionZonesBuffer.FromBitmap(bitmap);//refill the native buffer with the new data
        }

        /// <summary>
        /// Unpacks the three tuples into nine channel buffers and forwards to the overload below.
        /// </summary>
        public static int CalculateDefectImageChannels(int[,] aOutInspectionResults, ExclusiveNativeBuffer aOutDefectBuffer,
                                                       ExclusiveNativeBufferRGBTuple aInLiveAverageBuffer,                                                       
                                                       ExclusiveNativeBuffer aInInspectionZonesBuffer, ExclusiveNativeBufferRGBTuple aInMinReferenceBuffer, ExclusiveNativeBufferRGBTuple aInMaxReferenceBuffer,
                                                       int aSearchRadius, int aDefectsInRadius, int aYPad,int gridX,int gridY)
        {
            return CalculateDefectImageChannels(aOutInspectionResults, aOutDefectBuffer,
                                                aInLiveAverageBuffer.R,
                                                aInLiveAverageBuffer.G,
                                                aInLiveAverageBuffer.B,
                                                aInInspectionZonesBuffer,
                                                aInMinReferenceBuffer.R,
                                                aInMinReferenceBuffer.G,
                                                aInMinReferenceBuffer.B,
                                                aInMaxReferenceBuffer.R,
                                                aInMaxReferenceBuffer.G,
                                                aInMaxReferenceBuffer.B, aSearchRadius, aDefectsInRadius, aYPad, gridX, gridY);
        }

        /// <summary>
        /// Compares live block sums with the reference bands and writes a byte-per-pixel mask at
        /// full resolution, each grid cell expanding to gridX by gridY bytes of 0xff or 0. A cell
        /// is defective when, for at least one channel, at least aDefectsInRadius cells of the
        /// square window of radius aSearchRadius around it lie outside their band. Defective cells
        /// inside a lane zone are counted into aOutInspectionResults by image and lane, and their
        /// total is returned.
        /// </summary>
        public unsafe static int CalculateDefectImageChannels(int[,] aOutInspectionResults, ExclusiveNativeBuffer aOutDefectBuffer,
                                                              ExclusiveNativeBuffer aInLiveAverageRedBuffer,
                                                              ExclusiveNativeBuffer aInLiveAverageGreenBuffer,
                                                              ExclusiveNativeBuffer aInLiveAverageBlueBuffer,
                                                              ExclusiveNativeBuffer aInInspectionZonesBuffer, ExclusiveNativeBuffer aInMinReferenceRedBuffer, ExclusiveNativeBuffer aInMinReferenceGreenBuffer, ExclusiveNativeBuffer aInMinReferenceBlueBuffer,
                                                              ExclusiveNativeBuffer aInMaxReferenceRedBuffer, ExclusiveNativeBuffer aInMaxReferenceGreenBuffer, ExclusiveNativeBuffer aInMaxReferenceBlueBuffer,
                                                              int aSearchRadius, int aDefectsInRadius, int aYPad,int gridX,int gridY)
        {            
            int x, y, dx, dy;
            int ysize;
            int xsize;

            int redPixel;
            int greenPixel;
            int bluePixel;
            int mnpixelR,mnpixelG,mnpixelB;
            int mxpixelR,mxpixelG,mxpixelB;

            int redCount = 0;
            int greenCount = 0;
            int blueCount = 0;

            int defectCount = 0;
            
            int liveImageWidth, buffer1Width;

            int defectAreaHeight;
            int prio;

            //Calculate the bounds of the processing
            int limit_y = aInLiveAverageRedBuffer.RowsInUse;
            // The grid is bounded by the smaller of the live and min-reference extents; the
            // max-reference and green and blue buffers are read with the same layout as their red
            // min-reference and red live counterparts.
            if (aInMinReferenceRedBuffer.RowsInUse < limit_y)
                limit_y = aInMinReferenceRedBuffer.RowsInUse;

            int limit_x = aInLiveAverageRedBuffer.ColumnsInUse;
            if (aInMinReferenceRedBuffer.ColumnsInUse < limit_x)
                limit_x = aInMinReferenceRedBuffer.ColumnsInUse;

            //Intptr to the beginning of the memory
            IntPtr resultdata = aOutDefectBuffer.MemoryPtr;
            IntPtr livebdataptrR = aInLiveAverageRedBuffer.MemoryPtr;            
            IntPtr livebdataptrG = aInLiveAverageGreenBuffer.MemoryPtr;
            IntPtr livebdataptrB = aInLiveAverageBlueBuffer.MemoryPtr;            
            IntPtr minReferencebdataptrR = aInMinReferenceRedBuffer.MemoryPtr;
            IntPtr minReferencebdataptrG = aInMinReferenceGreenBuffer.MemoryPtr;
            IntPtr minReferencebdataptrB = aInMinReferenceBlueBuffer.MemoryPtr;
            IntPtr maxReferencebdataptrR = aInMaxReferenceRedBuffer.MemoryPtr;
            IntPtr maxReferencebdataptrG = aInMaxReferenceGreenBuffer.MemoryPtr;
            IntPtr maxReferencebdataptrB = aInMaxReferenceBlueBuffer.MemoryPtr;
            IntPtr resultLanedata = aInInspectionZonesBuffer.MemoryPtr;

            int* liveRdataptr = (int*)livebdataptrR.ToPointer();
            int* liveGdataptr = (int*)livebdataptrG.ToPointer();
            int* liveBdataptr = (int*)livebdataptrB.ToPointer();
            int* minReferencedataptrR = (int*)minReferencebdataptrR.ToPointer();
            int* minReferencedataptrG = (int*)minReferencebdataptrG.ToPointer();
            int* minReferencedataptrB = (int*)minReferencebdataptrB.ToPointer();
            int* maxReferencedataptrR = (int*)maxReferencebdataptrR.ToPointer();
            int* maxReferencedataptrG = (int*)maxReferencebdataptrG.ToPointer();
            int* maxReferencedataptrB = (int*)maxReferencebdataptrB.ToPointer();
            byte* resultdataptr = (byte*)resultdata.ToPointer();
            int* resultLanedataptr = (int*)resultLanedata.ToPointer();

            liveImageWidth = aInLiveAverageRedBuffer.Width;
            buffer1Width = aInMinReferenceRedBuffer.Width;
            // A mask of -1 marks a non-circular output: rows are addressed directly. Otherwise an
            // output row is placed at (TopLine + row) & mask.
            long mask = aOutDefectBuffer.CircularRowsMask;

            // Zeroes the top band the scan never writes: (aSearchRadius + aYPad) grid rows, plus
            // one more pixel row because of the <=. E.g. radius 2, pad 1, gridY 4 clears rows 0 to
            // 12.
            for (int z = 0; z <= (aSearchRadius + aYPad) * gridY; z++)
            {
                long topLine = (mask == -1 ? z : (aOutDefectBuffer.TopLine + z) & aOutDefectBuffer.CircularRowsMask) * aOutDefectBuffer.Stride;
                ImagingCore.Memory.memset(resultdataptr + topLine, 0, aOutDefectBuffer.Stride);
            }
            // Zeroes the matching bottom band, from (limit_y - radius - pad) * gridY up to the
            // last pixel row covered by the grid.
            for (int z = (limit_y - aSearchRadius - aYPad) * gridY; z < limit_y * gridY; z++)
            {
                long topLine = (mask == -1 ? z : (aOutDefectBuffer.TopLine + z) & aOutDefectBuffer.CircularRowsMask) * aOutDefectBuffer.Stride;
                ImagingCore.Memory.memset(resultdataptr + topLine, 0, aOutDefectBuffer.Stride);
            }
            // Zeroes the left and right aSearchRadius * gridX bytes of every output row, the
            // columns the scan skips; xright walks the right strip in step with x.
            for (y = 0; y < aOutDefectBuffer.Height; y++)
            {
                long offset2 = (mask == -1 ? y : (aOutDefectBuffer.TopLine + y) & aOutDefectBuffer.CircularRowsMask) * aOutDefectBuffer.Stride;
                int xright = (limit_x - aSearchRadius) * gridX;
                for (x = 0; x < aSearchRadius * gridX; x++)
                {
                    *(resultdataptr + offset2 + x) = 0;
                    *(resultdataptr + offset2 + xright) = 0;
                    xright++;
                }
            }

            // The bounds keep every window cell inside the grid: with radius 2 and pad 1, ysize
            // runs from 3 to limit_y - 4 and xsize from 2 to limit_x - 3, so ysize+dy and xsize+dx
            // stay in range. aYPad trims only rows.
            for (ysize = aSearchRadius + aYPad; ysize < limit_y - aSearchRadius - aYPad; ysize++)
            {
                for (xsize = aSearchRadius; xsize < (limit_x - aSearchRadius); xsize++)
                {
                    redCount = 0;
                    greenCount = 0;
                    blueCount = 0;

                    for (dx = -aSearchRadius; dx <= aSearchRadius; dx++)
                    {
                        for (dy = -aSearchRadius; dy <= aSearchRadius; dy++)
                        {

                            redPixel = *(liveRdataptr + ((ysize + dy) * liveImageWidth) + dx + xsize);
                            greenPixel = *(liveGdataptr + ((ysize + dy) * liveImageWidth) + dx + xsize);
                            bluePixel = *(liveBdataptr + ((ysize + dy) * liveImageWidth) + dx + xsize);
                                                       
                            mnpixelR  = *(minReferencedataptrR + ((ysize + dy) * buffer1Width) + dx + xsize);
                            mnpixelG  = *(minReferencedataptrG + ((ysize + dy) * buffer1Width) + dx + xsize);
                            mnpixelB  = *(minReferencedataptrB + ((ysize + dy) * buffer1Width) + dx + xsize);
                            
                            mxpixelR = *(maxReferencedataptrR + ((ysize + dy) * buffer1Width) + dx + xsize);
                            mxpixelG = *(maxReferencedataptrG + ((ysize + dy) * buffer1Width) + dx + xsize);
                            mxpixelB = *(maxReferencedataptrB + ((ysize + dy) * buffer1Width) + dx + xsize);
                            
                            // Each channel counts window cells whose live sum is above the max or
                            // below the min bound; a sum equal to a bound is not counted.
                            if ((redPixel > mxpixelR) || (redPixel < mnpixelR)) redCount++;
                            if ((greenPixel > mxpixelG) || (greenPixel < mnpixelG)) greenCount++;
                            if ((bluePixel > mxpixelB) || (bluePixel < mnpixelB)) blueCount++;                                                        
                        }
                    }
                    // Example: radius 1 gives a 3x3 window of 9 cells; with aDefectsInRadius 3, a
                    // channel is flagged when 3 or more are out of band. Flags become 255 or 0 so
                    // they can be ORed below.
                    if (redCount >= aDefectsInRadius) redCount = 255; else redCount = 0;
                    if (greenCount >= aDefectsInRadius) greenCount = 255; else greenCount = 0;
                    if (blueCount >= aDefectsInRadius) blueCount = 255; else blueCount = 0;

                    // The zone cell is decoded as CalculateInspectionZones laid it out: prio gets
                    // bits 5-7, the image number, and defectAreaHeight the low five bits, the lane
                    // Index plus one or 0 outside enabled lanes. The zone buffer is read linearly
                    // at grid resolution with its own width.
                    defectAreaHeight = *(resultLanedataptr + (ysize * aInInspectionZonesBuffer.Width) + xsize);                    
                    prio = (defectAreaHeight & (0xE0)) >> 5;
                    defectAreaHeight = defectAreaHeight & 0x1F;

                    int defectAreaY = ysize * gridY;
                    int defectAreaX = xsize * gridX;

                    // Only cells inside an enabled lane can produce 0xff; every cell in the scan
                    // range has its whole block rewritten either way, so mask bytes left from an
                    // earlier frame are overwritten.
                    if (defectAreaHeight > 0)
                    {
                        byte defect = (byte)(((redCount | blueCount | greenCount) == 0) ? 0x00 : 0xff);
                        if (defect != 0) defect = (byte)255;

                        for (int i = 0; i < gridY; i++)
                        {
                            long topLine2 = ((mask == -1 ? defectAreaY + i : (aOutDefectBuffer.TopLine + defectAreaY + i) & aOutDefectBuffer.CircularRowsMask) * aOutDefectBuffer.Stride);
                            byte* resultRowPtr = resultdataptr + topLine2 + defectAreaX;

                            for (int j = 0; j < gridX; j++)
                                resultRowPtr[j] = defect;
                        }

                        if (defect != 0)
                        {
                            // The first index must cover image numbers up to 7 and the second the
                            // largest lane Index; counts add to whatever the array already held.
                            aOutInspectionResults[prio, defectAreaHeight - 1]++;                                
                            defectCount++;                                
                        }
                    }
                    else
                    {
                        // Clear "gutter"
                        for (int i = 0; i < gridY; i++)
                        {                            
                            long topLine2 = ((mask == -1 ? defectAreaY + i : (aOutDefectBuffer.TopLine + defectAreaY + i) & aOutDefectBuffer.CircularRowsMask) * aOutDefectBuffer.Stride);
                            byte* resultRowPtr = resultdataptr + topLine2 + defectAreaX;

                            for (int j = 0; j < gridX; j++)
                                resultRowPtr[j] = 0;
                        }
                    }
                }
            }
            // The return value counts defective grid cells, not pixels.
            return defectCount;
        }
    }

    /// <summary>
    /// Property-grid editor that shows a flag enum as a drop-down checked list and rebuilds the
    /// value from the checked names. It handles enum-typed properties and string properties
    /// carrying nqWrappedEnumAttribute; anything else is returned unchanged.
    /// </summary>
    public class nqFlaggedEnumEditor : System.Drawing.Design.UITypeEditor
    {
        public nqFlaggedEnumEditor() { }

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context,                                         
                                         IServiceProvider provider, object value)
        {
            
            // test for context, context.Instance, 
            // context.PropertyDescriptor must not be a null reference
            // beware that context.Instance might not b an instance of the object that has a flagged-enum prop            
            bool isVisual = false;
            Type underlyingType = null;
            Type iType = null;
            int iValue = -1;
            // The list is shown only when all four are non-null; otherwise isVisual stays false
            // and the value passes through.
            if (context != null && context.Instance != null && context.PropertyDescriptor != null && provider!=null)
            {
                // test if this property is represented by an Enum
                iType = context.PropertyDescriptor.PropertyType;              
                if (iType.IsEnum)
                {
                    underlyingType = iType;
                    // Unboxing to int succeeds only for enums whose underlying type is int.
                    iValue = (int)value;
                    isVisual = true;
                }
                // or if it has a nqWrappedEnumAttribute
                else if (iType == typeof(string))
                {
                    // get the attribute
                    nqWrappedEnumAttribute att = context.PropertyDescriptor.Attributes[typeof(nqWrappedEnumAttribute)] as nqWrappedEnumAttribute;
                    if (att != null && att.EnumType != null && att.EnumType.IsEnum)
                    {
                        if (value == null)
                            throw new ArgumentNullException("value");
                        underlyingType = att.EnumType;
                        // and its flags
                        iValue = (int)Enum.Parse(underlyingType, value.ToString(), true);
                        isVisual = true;
                    }
                }
            }

            if (isVisual)
            {
                if(provider==null)
                    throw new ArgumentNullException("provider");

                System.Windows.Forms.CheckedListBox box = new System.Windows.Forms.CheckedListBox();
                box.CheckOnClick = true;


                // editor service that will pop the listbox
                System.Windows.Forms.Design.IWindowsFormsEditorService editorService = (System.Windows.Forms.Design.IWindowsFormsEditorService)provider.GetService(typeof(System.Windows.Forms.Design.IWindowsFormsEditorService));

                foreach (string s in Enum.GetNames(underlyingType))
                {
                    
                    // A name is checked when any of its bits are set in the current value, so a
                    // composite member sharing bits with a set flag also shows as checked, and a
                    // member with value 0 is never checked.
                    bool check = (iValue & (int)Enum.Parse(underlyingType, s)) != 0;
                    // add it
                    box.Items.Add(s, check);
                }

                // DropDownControl shows the list and returns when the drop-down closes, so the
                // checked items are read afterwards.
                editorService.DropDownControl(box);

                // after editing, we need to return the new flags in an or'ed int
                int orFlags = 0;
                // The result is rebuilt only from the checked names; unchecking everything yields
                // 0.
                foreach (string s in box.CheckedItems)
                    orFlags |= (int)Enum.Parse(underlyingType, s);

                // Enum properties get the enum value back; string properties get its ToString,
                // which for a Flags enum is a comma-separated name list that the Parse above reads
                // on the next edit.
                if (iType.IsEnum)
                {
                    return Enum.ToObject(underlyingType, orFlags);
                }
                else
                {                    
                    return Enum.ToObject(underlyingType,orFlags).ToString();
                }
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// DropDown makes the property grid show an arrow button that opens EditValue; without a
        /// context instance the base class style is used.
        /// </summary>
        public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            if (context != null && context.Instance != null)
            {
                // will display the popup dialog
                return System.Drawing.Design.UITypeEditorEditStyle.DropDown;
            }
            return base.GetEditStyle(context);
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Enum)]
    public sealed class nqWrappedEnumAttribute : Attribute
    {
        // this attribute can be wrapped around string properties to let them behave
        // as if they are native enums

        public nqWrappedEnumAttribute(Type enumType)
        {
            // The constructor refuses a null or non-enum type, so EnumType is always an enum when
            // read. AttributeUsage allows placement on properties, and the editor reads the
            // attribute from a string property's descriptor.
            if (enumType == null || !enumType.IsEnum)
                throw new ArgumentException("enumType must of a type of enum", "enumType");
            EnumType = enumType;
        }

        /// <summary>
        /// Fixed at construction; nqFlaggedEnumEditor uses it to parse the string property and to
        /// turn the edited flags back into text.
        /// </summary>
        public Type EnumType
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Tracks per lane how many defect blobs were seen over a sliding window of recent repeats.
    /// Each Lane keeps a ring of per-repeat counts: AddLaneDefect adds the current repeat's counts
    /// into the active slot, NextRepeat advances every ring and clears the slot it moves to, and
    /// GetLaneDefectMaskAndReset reports lanes whose ring total reaches minDefects.
    /// </summary>
    public class LaneDefects
    {
        /// <summary>
        /// Number of lane slots; every loop over m_lanes and CurrentRepeatLaneDefectBlobCount uses
        /// it as its bound.
        /// </summary>
        public int m_maxNumberLanes;
        /// <summary>
        /// Divisor that turns a defect area height into a ring length in SetLaneInfo.
        /// </summary>
        private int m_repeatHeight;
        public Lane[] m_lanes;

        /// <summary>
        /// Every lane starts with defectAreaHeight equal to the repeat height, so a one-slot ring
        /// and minDefects 1: any blob in the current repeat marks the lane. repeatHeight must be
        /// non-zero for the division in SetLaneInfo.
        /// </summary>
        public LaneDefects(int repeatHeight, int maxNumberLanes = 10)
        {
            m_maxNumberLanes = maxNumberLanes;
            m_repeatHeight = repeatHeight;

            m_lanes = new Lane[m_maxNumberLanes];
            for (int i = 0; i < m_maxNumberLanes; i++)
            {
                SetLaneInfo(i, m_repeatHeight, 1);
            }

            CurrentRepeatLaneDefectBlobCount = new int[m_maxNumberLanes];
        }


        /// <summary>
        /// Per-lane blob counts for the repeat in progress, filled by the caller; AddLaneDefect
        /// reads them but nothing here clears them.
        /// </summary>
        public int[] CurrentRepeatLaneDefectBlobCount { get; set; }


        /// <summary>
        /// Ring length is defectAreaHeight divided by the repeat height, truncated: repeat height
        /// 1000 and area 3500 give 3 slots. defectAreaHeight must be at least the repeat height; a
        /// shorter one leaves the ring empty, and NextRepeat then throws DivideByZeroException.
        /// Changing the info discards that lane's counts.
        /// </summary>
        public void SetLaneInfo(int laneNo, int defectAreaHeight, int minDefects)
        {
            // This uses ref so it access the actual struct and not a copy - makes sense to define
            // the Lane struct as a struct so its lighweight and directly stored in array (no reference)
            ref Lane laneInfo = ref m_lanes[laneNo];
            laneInfo.defectAreaHeight = defectAreaHeight;
            laneInfo.defectAreaNumberOfRepeats = (defectAreaHeight / m_repeatHeight);
            laneInfo.minDefects = minDefects;
            laneInfo.defectQueue = new int[laneInfo.defectAreaNumberOfRepeats];
            laneInfo.ResetDefects();
        }

        /// <summary>
        /// Advancing overwrites the oldest slot, so each lane's total covers only the last
        /// ring-length repeats; counts for a repeat should be added and checked before this runs.
        /// </summary>
        public void NextRepeat()
        {
            for (int i = 0; i < m_maxNumberLanes; i++)
            {
                m_lanes[i].NextRepeat();
            }
        }

        /// <summary>
        /// Adds rather than replaces: calling it twice for one repeat counts those blobs twice.
        /// </summary>
        public void AddLaneDefect()
        {
            for (int i = 0; i < m_maxNumberLanes; i++)
            {
                m_lanes[i].AddDefect(CurrentRepeatLaneDefectBlobCount[i]);
            }
        }

        /// <summary>
        /// Writes the counts highest lane first, then the lane mask if any lane is defective;
        /// passing false leaves the rings intact while printing.
        /// </summary>
        public void PrintCurrentRepeatLaneDefectBlobCount(int repeatID)
        {
            Trace.Write($"repeatID={repeatID} Lanes[n to 1]-> ");
            for (int i = m_maxNumberLanes - 1; i >= 0; i--)
            {
                Trace.Write($"{CurrentRepeatLaneDefectBlobCount[i]} ");
            }
            Trace.WriteLine("");

            #region fill zones found
            uint laneMask = GetLaneDefectMaskAndReset(false);
            if (laneMask > 0) //fue encontrado
                Trace.WriteLine($"laneMask={laneMask} [0b" + Convert.ToString(laneMask, 2) + "] <===");
            #endregion
        }

        /// <summary>
        /// Bit i is set for lane i when its ring total reaches minDefects, e.g. lanes 0 and 2 give
        /// 0b101 = 5. Only flagged lanes are reset, so others keep accumulating. C# takes a uint
        /// shift count modulo 32, so a lane 32 would share bit 0.
        /// </summary>
        public uint GetLaneDefectMaskAndReset(bool resetDefects = true)
        {
            uint laneMask = (uint)0;

            for (int i = 0; i < m_maxNumberLanes; i++)
            {
                if (m_lanes[i].IsLaneDefect())
                {
                    laneMask |= (uint)1 << i;
                    if (resetDefects) m_lanes[i].ResetDefects();
                }
            }
            return laneMask;
        }

        /// <summary>
        /// Ring of per-repeat blob counts; defectQueueIdx marks the slot for the current repeat and
        /// the window total is the sum of all slots.
        /// </summary>
        public struct Lane
        {
            public int defectAreaHeight;
            public int defectAreaNumberOfRepeats;
            public int minDefects;
            public int[] defectQueue;
            public int defectQueueIdx;

            /// <summary>
            /// Advances the index with wrap-around and zeroes that slot, dropping the count from a
            /// full ring ago: with three slots, index 2 moves to 0.
            /// </summary>
            public void NextRepeat()
            {
                defectQueueIdx = (defectQueueIdx + 1) % defectQueue.Length;
                defectQueue[defectQueueIdx] = 0;
            }

            public void ResetDefects()
            {
                // Zeroing every slot means a reported lane is flagged again only after minDefects
                // new blobs arrive.
                Array.Clear(defectQueue, 0, defectQueue.Length);
                defectQueueIdx = 0;
            }

            /// <summary>
            /// Example: ring 1, 0, 1 with minDefects 2 sums to 2 and is a defect; with minDefects 3
            /// it is not.
            /// </summary>
            public bool IsLaneDefect()
            {
                int sumDefects = defectQueue.Sum();
                if (sumDefects < minDefects) return false;                
                return true;
            }

            /// <summary>
            /// Adds to the current slot only; NextRepeat has to run to start counting into a new
            /// one.
            /// </summary>
            public void AddDefect(int no)
            {
                defectQueue[defectQueueIdx] += no;
            }
        }
    }
}
