/*
 * Builds a one-dimensional gray and RGB profile across a rectangular region of a 32-bit image,
 * smooths it, and finds rising and falling edges with subpixel positions. Process runs a fixed
 * pipeline. First the subclass's FillBuffer reads source pixels through LockSourceImage,
 * GetPointer and UnlockSourceImage. EvaluateLine then reduces each element's samples into
 * colorBuffer, ApplyFilter smooths the chosen channel in place, and FindEdges fills the edges
 * array and picks the best edge. Init must run first, because it sizes colorBuffer, tempBuffer,
 * edges and signedEdgeBorderIndices from the region, and every later call reuses them. The
 * horizontal subclass samples one row, three rows or the whole region height per column.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Native;
using JetBrains.Annotations;
using Brilato.Core.ImageProcessing;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection.Buffers;

namespace Brilato.Core.GrayValueProfile
{
    /// <summary>
    /// Each instance keeps its buffers between calls, so one profile can be processed repeatedly.
    /// The results of the last Process call stay readable through GetEdges, BestEdge and the timing
    /// properties until the next call overwrites them.
    /// </summary>
    public abstract class GrayValueProfile1D : IDisposable
    {
        /// <summary>
        /// Reused for all three timed phases of Process, one after another.
        /// </summary>
        private readonly Stopwatch stopWatch = new Stopwatch();
        /// <summary>
        /// Filled from index 0 upward by FindEdges, with null after the last found edge. It has one
        /// slot per profile element.
        /// </summary>
        private Edge[] edges;
        /// <summary>
        /// Holds start and stop pairs of candidate runs, with falling runs stored negated; unused
        /// entries hold int.MaxValue. It is twice the profile length because each run takes two
        /// slots.
        /// </summary>
        private int[] signedEdgeBorderIndices;
        /// <summary>
        /// Stays -1 until FindEdges chooses a best edge.
        /// </summary>
        private int bestEdgeIndex = -1;
        /// <summary>
        /// One-row profile with one element per position along the profile, in gray, R, G and B
        /// channels.
        /// </summary>
        private ExclusiveNativeBufferGrRGBTuple colorBuffer;
        /// <summary>
        /// Scratch row for the samples of the current element, taken across the sampled rows,
        /// before EvaluateLine reduces them.
        /// </summary>
        private ExclusiveNativeBufferGrRGBTuple tempBuffer;
        private Rectangle roi;

        // source buffer, if data is in a source buffer, rather than a bitmap
        private IExclusiveNativeBuffer sourceBuffer;

        // source bitmap, if data is on a bitmap
        private Bitmap sourceBitmap;
        /// <summary>
        /// Holds the lock from LockSourceImage until UnlockSourceImage releases it.
        /// </summary>
        private BitmapData sourceBitmapData;

        // source buffer
        private IntPtr sourceImagePointer;

        // helper variables for source buffer access
        private long bufferLineOffset;
        /// <summary>
        /// Row length in 32-bit pixels; GetPointer uses it to step from row to row.
        /// </summary>
        private int sourceBufferWidth;
        /// <summary>
        /// All bits are set by default, so GetPointer leaves the row index unchanged. A circular
        /// source replaces this with its row mask so that rows wrap around.
        /// </summary>
        private int rowMask = -1;

        public GrayValueProfile1D(Rectangle roi, bool isVerticalProcessing)
        {
            Init(roi, isVerticalProcessing);
        }

        protected Rectangle Roi => roi;

        protected ExclusiveNativeBufferGrRGBTuple TempBuffer => tempBuffer;

        public TimeSpan CreationTime { get; private set; }

        public TimeSpan BufferFillTime { get; private set; }

        public TimeSpan FilterTime { get; private set; }

        public TimeSpan EdgeDetectionTime { get; private set; }

        /// <summary>
        /// Returns null before any best edge is chosen. After an empty search, bestEdgeIndex is
        /// either -1 or points at a slot that ClearEdges emptied, so the result is null in both
        /// cases.
        /// </summary>
        public Edge BestEdge
        {
            get
            {
                if (bestEdgeIndex < 0)
                {
                    return null;
                }

                return GetEdges()[bestEdgeIndex];
            }
        }

        /// <summary>
        ///     Gets the processing time.
        /// </summary>
        /// <remarks>
        ///     The processing time spend for a singel profile measurement.
        ///     This is the sum of the processiong time of the individaal steps.
        /// </remarks>
        public TimeSpan ProcessingTime => BufferFillTime + FilterTime + EdgeDetectionTime;

        /// <summary>
        ///     Gets the total time for the single profile measurement.
        /// </summary>
        public TimeSpan TotalTime => CreationTime + ProcessingTime;

        /// <summary>
        /// This is the profile length chosen in Init; it is 0 only when no color buffer exists.
        /// </summary>
        public int NumberOfElements
        {
            get
            {
                if (colorBuffer == null)
                {
                    return 0;
                }

                return colorBuffer.Gray.Width;
            }
        }

        /// <summary>
        /// Returns the field itself, so the caller sees the contents overwritten by the next
        /// Process call.
        /// </summary>
        public Edge[] GetEdges() => edges;

        /// <summary>
        /// Counts the non-null slots. FindEdges fills slots from index 0 without gaps, so this is
        /// also the index of the first null slot.
        /// </summary>
        public int NumberOfEdges => edges.Count(x => x != null);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reads from a native image buffer; the region stays the one given to Init.
        /// </summary>
        public void Process(
            IExclusiveNativeBuffer sourceBuffer,
            IEdgeDetectionSettings settings,
            GrayValueProfileEvaluationMode evaluationMode,
            int edgeThreshold,
            int ID,
            bool isPartner,
            GrayValueProfile1D referenceProfile = null)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Stored before the pipeline runs, because FillBuffer reaches the source through
            // LockSourceImage.
            this.sourceBuffer = sourceBuffer;
            Process(
                evaluationMode,
                settings.FilterType,
                settings.ColorChannel,
                edgeThreshold,
                settings.MinimumGradientPerEdgePixel,
                settings.EdgeDetectionMethod,
                referenceProfile,
                ID,
                false,
                isPartner);
        }

        /// <summary>
        /// Replaces the region with liveRoi before processing. The buffers and edge arrays keep the
        /// sizes chosen in Init, so liveRoi must not be longer along the profile than the Init
        /// region.
        /// </summary>
        public void Process(
            IExclusiveNativeBuffer sourceBuffer,
            IEdgeDetectionSettings settings,
            GrayValueProfileEvaluationMode evaluationMode,
            int edgeThreshold,
            int ID,
            bool isPartner,
            Rectangle liveRoi,
            GrayValueProfile1D referenceProfile = null)
        {
            this.sourceBuffer = sourceBuffer;
            roi = liveRoi;
            Process(
                evaluationMode,
                settings.FilterType,
                settings.ColorChannel,
                edgeThreshold,
                settings.MinimumGradientPerEdgePixel,
                settings.EdgeDetectionMethod,
                referenceProfile,
                ID,
                true,
                isPartner);
        }

        public void Process(
            Bitmap sourceBitmap,
            IEdgeDetectionSettings settings,
            GrayValueProfileEvaluationMode evaluationMode,
            int edgeThreshold,
            GrayValueProfile1D referenceProfile = null)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // LockSourceImage checks sourceBitmap before sourceBuffer, so once a bitmap is set
            // here, every later Process call on this instance reads it.
            this.sourceBitmap = sourceBitmap;

            Process(
                evaluationMode,
                settings.FilterType,
                settings.ColorChannel,
                edgeThreshold,
                settings.MinimumGradientPerEdgePixel,
                settings.EdgeDetectionMethod,
                referenceProfile,
                0);
        }

        private void Process(
            GrayValueProfileEvaluationMode mode,
            GrayValueProfileFilterType filter,
            GrayValueProfileChannelIndex channelIndex,
            int threshold,
            int minGradient,
            GrayValueProfilePreciseEdgeDetectionMethod method,
            GrayValueProfile1D referenceProfile,
            int id = 0,
            bool isLive = false,
            bool isPartner = false)
        {
            // Each phase is timed separately into BufferFillTime, FilterTime and
            // EdgeDetectionTime, which ProcessingTime adds up.
            stopWatch.Restart();
            FillBuffer(mode, filter);
            stopWatch.Stop();
            BufferFillTime = stopWatch.Elapsed;

            stopWatch.Restart();
            // Only the selected channel is filtered and searched; the other channels stay
            // unfiltered, as FillBuffer left them.
            ExclusiveNativeBuffer buffer = BufferFromChannel(channelIndex);
            ApplyFilter(filter, buffer);
            stopWatch.Stop();
            FilterTime = stopWatch.Elapsed;

            stopWatch.Restart();
            FindEdges(buffer, threshold, minGradient, method, referenceProfile);
            stopWatch.Stop();
            EdgeDetectionTime = stopWatch.Elapsed;
        }

        /// <summary>
        /// Points into colorBuffer, whose data changes on the next Process call.
        /// </summary>
        public IntPtr GetChannelPointer(GrayValueProfileChannelIndex channelIndex) =>
            BufferFromChannel(channelIndex).MemoryPtr;

        /// <summary>
        /// Both paths release the native buffers; the disposing flag is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (colorBuffer != null)
            {
                colorBuffer.Dispose();
            }

            if (tempBuffer != null)
            {
                tempBuffer.Dispose();
            }
        }

        /// <summary>
        /// Sets the region and allocates every buffer. The profile runs along the region's height
        /// when isVerticalProcessing is set, otherwise along its width. A 300x40 region processed
        /// horizontally gives 300 elements, 300 edge slots and 600 border slots.
        /// </summary>
        protected void Init([UsedImplicitly] Rectangle roi, [UsedImplicitly] bool isVerticalProcessing)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            this.roi = roi;
            int width = isVerticalProcessing ? roi.Height : roi.Width;
            int height = 1;
            colorBuffer = new ExclusiveNativeBufferGrRGBTuple("colorBuffer", width, height)
            {
                ColumnsInUse = width,
                RowsInUse = height,
            };

            // Allocated with the longer side of the region so it can hold every sample of one
            // element, such as all 40 rows in Average mode for a 300x40 horizontal profile;
            // ColumnsInUse still reports the profile length.
            tempBuffer = new ExclusiveNativeBufferGrRGBTuple("tempBuffer", Math.Max(roi.Width, roi.Height), height)
            {
                ColumnsInUse = width,
                RowsInUse = height,
            };

            int edgeCount = isVerticalProcessing ? roi.Height : roi.Width;
            edges = new Edge[edgeCount];
            // Each run takes a start slot and a stop slot.
            signedEdgeBorderIndices = new int[edgeCount * 2];

            sw.Stop();
            CreationTime = sw.Elapsed;
        }

        /// <summary>
        /// Any value other than Red, Green or Blue selects the gray channel.
        /// </summary>
        protected ExclusiveNativeBuffer BufferFromChannel(GrayValueProfileChannelIndex channelIndex)
        {
            switch (channelIndex)
            {
                case GrayValueProfileChannelIndex.Red:
                    return colorBuffer.R;
                case GrayValueProfileChannelIndex.Green:
                    return colorBuffer.G;
                case GrayValueProfileChannelIndex.Blue:
                    return colorBuffer.B;
                default:
                    return colorBuffer.Gray;
            }
        }

        /// <summary>
        /// Must fill colorBuffer with one value per element and channel between LockSourceImage and
        /// UnlockSourceImage. The horizontal subclass does this by writing samples to TempBuffer
        /// and calling EvaluateLine once per element.
        /// </summary>
        protected abstract void FillBuffer(
            GrayValueProfileEvaluationMode mode,
            GrayValueProfileFilterType filter);

        /// <summary>
        /// Reduces the first linesToProcess samples in TempBuffer to one value per channel at
        /// colorBufferIndex. The average modes take the truncated mean: samples 10, 20 and 31 give
        /// 61 / 3 = 20.
        /// </summary>
        protected unsafe void EvaluateLine(int colorBufferIndex, double linesToProcess, GrayValueProfileEvaluationMode mode)
        {
            int* ptrGray = (int*)tempBuffer.Gray.MemoryPtr.ToPointer();
            int* ptrRed = (int*)tempBuffer.R.MemoryPtr.ToPointer();
            int* ptrGreen = (int*)tempBuffer.G.MemoryPtr.ToPointer();
            int* ptrBlue = (int*)tempBuffer.B.MemoryPtr.ToPointer();

            // A mode not listed here writes nothing, leaving the element as it was.
            switch (mode)
            {
                // only single line to fill --> copy buffer
                case GrayValueProfileEvaluationMode.Single:
                    // Takes the first sample only, so one sampled row is expected.
                    SetColor(colorBufferIndex, *ptrGray, *ptrRed, *ptrGreen, *ptrBlue);
                    break;
                // fill buffer with average from lines
                case GrayValueProfileEvaluationMode.Average:
                case GrayValueProfileEvaluationMode.MultipleAverage:
                    {
                        // calculate average:
                        int[] sums = new int[4];
                        for (int i = 0; i < linesToProcess; i++)
                        {
                            sums[0] += ptrGray[i];
                            sums[1] += ptrRed[i];
                            sums[2] += ptrGreen[i];
                            sums[3] += ptrBlue[i];
                        }

                        SetColor(
                            colorBufferIndex,
                            (int)(sums[0] / linesToProcess),
                            (int)(sums[1] / linesToProcess),
                            (int)(sums[2] / linesToProcess),
                            (int)(sums[3] / linesToProcess));
                    }
                    break;
                // fill buffer with median from lines
                case GrayValueProfileEvaluationMode.MultipleMedian:
                    // Uses exactly the first three samples, matching the three rows the horizontal
                    // subclass reads in this mode.
                    SetColor(
                        colorBufferIndex,
                        GetMedian(*ptrGray, ptrGray[1], ptrGray[2]),
                        GetMedian(*ptrRed, ptrRed[1], ptrRed[2]),
                        GetMedian(*ptrGreen, ptrGreen[1], ptrGreen[2]),
                        GetMedian(*ptrBlue, ptrBlue[1], ptrBlue[2]));
                    break;
            }
        }

        /// <summary>
        /// Writes one element in all four channels of colorBuffer; nothing checks colorBufferIndex
        /// against the profile length.
        /// </summary>
        protected unsafe void SetColor(int colorBufferIndex, int gray, int red, int green, int blue)
        {
            int* ptrGray = (int*)colorBuffer.Gray.MemoryPtr.ToPointer();
            int* ptrRed = (int*)colorBuffer.R.MemoryPtr.ToPointer();
            int* ptrGreen = (int*)colorBuffer.G.MemoryPtr.ToPointer();
            int* ptrBlue = (int*)colorBuffer.B.MemoryPtr.ToPointer();

            ptrGray[colorBufferIndex] = gray;
            ptrRed[colorBufferIndex] = red;
            ptrGreen[colorBufferIndex] = green;
            ptrBlue[colorBufferIndex] = blue;
        }

        /// <summary>
        /// Filters in place; any type other than None and Gauss gets the three-tap average.
        /// </summary>
        protected static void ApplyFilter(GrayValueProfileFilterType filter, ExclusiveNativeBuffer buffer)
        {
            if (filter == GrayValueProfileFilterType.None)
            {
                return;
            }

            if (filter == GrayValueProfileFilterType.Gauss)
            {
                ApplyGaussFilter(buffer);
                return;
            }

            ApplyAverageFilter(buffer);
        }

        /// <summary>
        /// Five-tap smoothing with weights 1, 2, 4, 2, 1, divided by 10 and truncated toward zero.
        /// Near the ends, the missing neighbours are folded into the weights so each still sums to
        /// 10. A lone peak 0, 0, 100, 0, 0 becomes 20, 20, 40, 20, 20.
        /// </summary>
        protected static unsafe void ApplyGaussFilter(ExclusiveNativeBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            int* ptrBuffer = (int*)buffer.MemoryPtr.ToPointer();
            int profileWidth = buffer.Width;
            // Results go to a separate array and are copied back at the end, so every output uses
            // unfiltered neighbours.
            int[] outputBuffer = new int[profileWidth];

            for (int x = 0; x < profileWidth; x++)
            {
                // filter-Size 5
                // first element
                if (x == 0)
                {
                    // Reads two elements ahead, so the profile needs at least three elements.
                    outputBuffer[x] = (int)((4.0 * ptrBuffer[x] + 4.0 * ptrBuffer[x + 1] + 2 * ptrBuffer[x + 2]) / 10.0);
                }
                // second element
                else if (x == 1)
                {
                    outputBuffer[x] = (int)((2.0 * ptrBuffer[x - 1] + 4.0 * ptrBuffer[x] + 2.0 * ptrBuffer[x + 1] + 2.0 * ptrBuffer[x + 2]) / 10.0);
                }
                // last second element
                else if (x == profileWidth - 2)
                {
                    outputBuffer[x] = (int)((2.0 * ptrBuffer[x - 2] + 2.0 * ptrBuffer[x - 1] + 4.0 * ptrBuffer[x] + 2.0 * ptrBuffer[x + 1]) / 10.0);
                }
                //last element
                else if (x == profileWidth - 1)
                {
                    outputBuffer[x] = (int)((4.0 * ptrBuffer[x] + 4.0 * ptrBuffer[x - 1] + 2.0 * ptrBuffer[x - 2]) / 10.0);
                }
                else
                {
                    outputBuffer[x] = (int)(
                        (ptrBuffer[x - 2] + 2.0 * ptrBuffer[x - 1] + 4.0 * ptrBuffer[x] + 2.0 * ptrBuffer[x + 1] +
                         ptrBuffer[x + 2]) / 10.0);
                }
            }

            for (int x = 0; x < profileWidth; x++)
            {
                ptrBuffer[x] = outputBuffer[x];
            }
        }

        /// <summary>
        /// Three-tap mean; each end element uses (own + 2 * neighbour) / 3. The values 3, 6, 10
        /// give 19 / 3 = 6 in the middle, (3 + 12) / 3 = 5 at the left and (10 + 12) / 3 = 7 at the
        /// right.
        /// </summary>
        protected static unsafe void ApplyAverageFilter(ExclusiveNativeBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            int* ptrBuffer = (int*)buffer.MemoryPtr.ToPointer();
            int profileWidth = buffer.Width;
            // Results are copied back after the loop, so each output uses unfiltered neighbours.
            int[] outputBuffer = new int[profileWidth];

            for (int x = 0; x < profileWidth; x++)
            {
                if (x == 0)
                {
                    outputBuffer[x] = (int)((ptrBuffer[x] + 2.0 * ptrBuffer[x + 1]) / 3.0);
                }
                else if (x == (profileWidth - 1))
                {
                    outputBuffer[x] = (int)((ptrBuffer[x] + 2.0 * ptrBuffer[x - 1]) / 3.0);
                }
                else
                {
                    outputBuffer[x] = (ptrBuffer[x - 1] + ptrBuffer[x] + ptrBuffer[x + 1]) / 3;
                }
            }

            for (int x = 0; x < profileWidth; x++)
            {
                ptrBuffer[x] = outputBuffer[x];
            }
        }

        /// <summary>
        /// Finds steep monotonic runs whose total change reaches threshold and stores one Edge per
        /// run, in the order the runs end. It then sets bestEdgeIndex to the edge closest to a
        /// reference position, which is the profile middle or the reference profile's best edge.
        /// </summary>
        protected unsafe void FindEdges(ExclusiveNativeBuffer buffer, int threshold, int minGradient, GrayValueProfilePreciseEdgeDetectionMethod method, [CanBeNull] GrayValueProfile1D referenceProfile)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Both helpers return 0, the start value for the two write counters.
            int edgeIndex = ClearEdges();
            int signedBorderIndex = ClearSignedBorderIndices();

            // Each start marks where the current falling (left) or rising (right) run began, and
            // moves to i whenever a step in that direction is too small.
            int startLeft = 0; // Startposition links.
            int startRight = 0; // Startposition rechts.

            // With a reference, only runs in the direction of the reference's best edge are
            // searched. referenceIsFaling is set when that edge is not falling, which turns off
            // the falling search. referenceIsRising is set when it is falling, which turns off the
            // rising search.
            bool referenceIsFaling = false;
            bool referenceIsRising = false;
            bool useReference = referenceProfile != null; //Referenzraster vorhanden.

            // A reference without a best edge ends the search with edges cleared and nothing
            // stored.
            if (useReference && referenceProfile.BestEdge == null)
            {
                return;
            }

            if (referenceProfile != null && !referenceProfile.BestEdge.IsFalling) // Referenzraster fallend.
            {
                referenceIsFaling = true;
            }

            if (referenceProfile != null && referenceProfile.BestEdge.IsFalling) // Referenzraster steigend.
            {
                referenceIsRising = true;
            }

            int* ptrBuffer = (int*)buffer.MemoryPtr.ToPointer();
            int profileWidth = buffer.Width;
            // Without a reference, edges are ranked by distance to this middle; a 200-element
            // profile uses 100.
            double pureCenter = profileWidth / 2.0;
            // Start values for the closest distance on each side, so any edge within profileWidth
            // of the reference position can replace them.
            double maxCorrectionLeft = profileWidth;
            double maxCorrectionRight = profileWidth;
            int bestIndexLeft = -1;
            int bestIndexRight = -1;

            double referenceCenter = pureCenter;

            if (useReference)
            {
                referenceCenter = referenceProfile.BestEdge.Position;
            }

            // find borders
            for (int i = 1; i < profileWidth; i++)
            {
                int newGray = ptrBuffer[i];
                int previousGray = ptrBuffer[i - 1];
                int startLeftGray = ptrBuffer[startLeft];
                int startRightGray = ptrBuffer[startRight];

                // A step that does not drop by at least minGradient ends the falling run. If the
                // run from startLeft to i - 1 dropped by threshold or more, its ends are stored
                // negated. With minGradient 10 and threshold 30, the values 100, 80, 60, 60 end
                // the run at i = 3, and 100 - 60 = 40 stores 0 and -2.
                if (!referenceIsFaling && previousGray - newGray < minGradient)
                {
                    if (startLeftGray - previousGray >= threshold)
                    {
                        signedEdgeBorderIndices[signedBorderIndex++] = -startLeft;
                        signedEdgeBorderIndices[signedBorderIndex++] = -i + 1;
                    }

                    startLeft = i;
                }

                // Mirror of the falling case for rising runs, whose ends are stored as positive
                // indices.
                if (!referenceIsRising && newGray - previousGray < minGradient)
                {
                    if (previousGray - startRightGray >= threshold)
                    {
                        signedEdgeBorderIndices[signedBorderIndex++] = startRight;
                        signedEdgeBorderIndices[signedBorderIndex++] = i - 1;
                    }

                    startRight = i;
                }
            }

            // Always even, because entries are written in pairs. A run still in progress at the
            // last element is not stored, since only a too-small step stores a run.
            int indicesCount = SignedEdgeBorderIndicesCount();

            int first = 0;
            int last = indicesCount - 1;

            // Skips the first stored pair when its start is below 3. It skips the last pair when
            // its stop exceeds profileWidth - 2.
            if (last > 0)
            {
                if (Math.Abs(signedEdgeBorderIndices[0]) < 3)
                {
                    first += 2;
                }

                if (Math.Abs(signedEdgeBorderIndices[last]) > profileWidth - 2)
                {
                    last -= 2;
                }
            }

            for (int i = first; i <= last; i += 2)
            {
                // After this block, start and stop are plain indices. The direction comes from the
                // sign of the stop entry, because a falling run starting at 0 is stored as -0,
                // which is 0.
                int start = signedEdgeBorderIndices[i];
                int stop = signedEdgeBorderIndices[i + 1];
                bool isFalling = stop < 0;
                stop = Math.Abs(stop);
                start = Math.Abs(start);

                // calculate average left (if first do no subtraction, because start is 0)
                int startAverageBefore = Math.Max(0, start - 1);
                int stopAverageBefore = start;
                // Mean of elements start - 1 and start, clamped at 0. For the pair at loop index 0
                // the range begins at element 0 instead; a start of 5 averages elements 0 to 5.
                double averageBefore =
                    GetAvarage(
                        ptrBuffer,
                        i == 0 ? 0 : startAverageBefore,
                        stopAverageBefore);

                // calculate avarage right (if last do not add one, because its already out of array region)
                int startAverageAfter = stop;
                int stopAverageAfter = Math.Min(profileWidth - 1, stop + 1);
                // Mean of elements stop and stop + 1, clamped to the last element. For the last
                // stored pair the range runs to the end of the profile.
                double averageAfter =
                    GetAvarage(
                        ptrBuffer,
                        startAverageAfter,
                        i == indicesCount - 2 ? profileWidth - 1 : stopAverageAfter);

                int min = Math.Min(ptrBuffer[start], ptrBuffer[stop]);
                int max = Math.Max(ptrBuffer[start], ptrBuffer[stop]);

                // exact positions of the edge
                if (start == stop - 1)
                {
                    edges[edgeIndex] = new Edge(
                        start,
                        stop,
                        averageBefore,
                        averageAfter,
                        stop);

                    double distanceToReference = referenceCenter - stop;
                    if (isFalling)
                    {
                        DetermineBestEdgeIndex(distanceToReference, edgeIndex, ref maxCorrectionRight, ref bestIndexRight);
                    }
                    else
                    {
                        DetermineBestEdgeIndex(distanceToReference, edgeIndex, ref maxCorrectionLeft, ref bestIndexLeft);
                    }

                    edgeIndex++;
                    continue;
                }

                double inflection = double.NaN;

                // Centroid weighs the steps of the run; any other method uses the inflection point
                // of the profile.
                if (method == GrayValueProfilePreciseEdgeDetectionMethod.Centroid)
                {
                    inflection = SubPixelDetectionCentroid(ptrBuffer, start, stop);
                }
                else
                {
                    inflection = SubPixelDetectionInflection(ptrBuffer, start, stop, isFalling);
                }

                // A run with no sign change in its second difference is dropped. edgeIndex is not
                // advanced, so no gap is left in edges.
                if (double.IsNaN(inflection))
                {
                    continue;
                }

                edges[edgeIndex] = new Edge(
                    start,
                    stop,
                    averageBefore,
                    averageAfter,
                    inflection);

                // Rising edges compete for the left slot and falling edges for the right slot.
                double distance = inflection - referenceCenter;

                if (isFalling)
                {
                    DetermineBestEdgeIndex(distance, edgeIndex, ref maxCorrectionRight, ref bestIndexRight);
                }
                else
                {
                    DetermineBestEdgeIndex(distance, edgeIndex, ref maxCorrectionLeft, ref bestIndexLeft);
                }

                edgeIndex++;
            }

            // Picks the side whose closest distance is smaller in magnitude; a tie goes to the
            // falling side. With a reference at 100, a rising edge at 90.0 and a falling edge at
            // 103.5 give -10 and 3.5, so the falling edge wins with Distance 3.5.
            bool bestIsLeft = Math.Abs(maxCorrectionLeft) < Math.Abs(maxCorrectionRight);

            bestEdgeIndex = bestIsLeft ? bestIndexLeft : bestIndexRight;

            // Stays -1 when the chosen side found no edge, and BestEdge then returns null.
            if (bestEdgeIndex >= 0)
            {
                edges[bestEdgeIndex].Distance = bestIsLeft ? maxCorrectionLeft : maxCorrectionRight;
            }
        }

        /// <summary>
        /// Keeps the signed distance with the smallest magnitude seen so far, together with its
        /// edge index. An equal magnitude does not replace the earlier edge.
        /// </summary>
        private static void DetermineBestEdgeIndex(double distanceToReference, int edgeIndex, ref double closestDistance, ref int bestIndex)
        {
            double absDist = Math.Abs(distanceToReference);
            double absClosestcorrection = Math.Abs(closestDistance);

            if (absDist < absClosestcorrection)
            {
                closestDistance = distanceToReference;
                bestIndex = edgeIndex;
            }
        }

        /// <summary>
        /// Must be paired with UnlockSourceImage. A bitmap is locked whole as 32-bit ARGB, so each
        /// pixel is one int and a row is exactly width ints long. A native buffer supplies its
        /// memory, width and top line, plus its row mask when it is circular.
        /// </summary>
        protected void LockSourceImage()
        {
            if (sourceBitmap != null)
            {
                sourceBufferWidth = sourceBitmap.Width;
                sourceBitmapData = sourceBitmap.LockBits(
                    new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);
                sourceImagePointer = sourceBitmapData.Scan0;
            }
            else
            {
                // A circular buffer makes GetPointer wrap row indices with this mask.
                if (sourceBuffer.IsCircular)
                {
                    rowMask = (int)sourceBuffer.CircularRowsMask;
                }

                sourceBufferWidth = sourceBuffer.Width;
                // Added to every row index that GetPointer computes.
                bufferLineOffset = sourceBuffer.TopLine;
                sourceImagePointer = sourceBuffer.MemoryPtr;
            }
        }

        protected unsafe int* GetPointer(int left, int top)
        {
            long offset = (bufferLineOffset + top) & rowMask;
            int* start = (int*)sourceImagePointer.ToPointer();
            int* pointer = start + offset * sourceBufferWidth;
            pointer += left;
            return pointer;
        }

        /// <summary>
        /// Mirrors the rectangle through the center of the source, as a 180-degree rotation would.
        /// In a 100-pixel-wide source, a rectangle at left 10 with width 20 moves to 100 - 10 - 20
        /// = 70. Uses the bitmap size when a bitmap is set, otherwise the buffer's used columns and
        /// rows.
        /// </summary>
        protected Rectangle RotateRectangle(Rectangle rectangleToRotate)
        {
            int sourceWidth = sourceBitmap != null ? sourceBitmap.Width : sourceBuffer.ColumnsInUse;
            int sourceHeight = sourceBitmap != null ? sourceBitmap.Height : sourceBuffer.RowsInUse;

            return new Rectangle(
                sourceWidth - rectangleToRotate.Left - rectangleToRotate.Width,
                sourceHeight - rectangleToRotate.Top - rectangleToRotate.Height,
                rectangleToRotate.Width,
                rectangleToRotate.Height);
        }

        /// <summary>
        /// Only a bitmap holds a lock; nothing is released for a native buffer.
        /// </summary>
        protected void UnlockSourceImage()
        {
            if (sourceBitmap != null)
            {
                sourceBitmap.UnlockBits(sourceBitmapData);
            }
        }

        /// <summary>
        /// Mean of the inclusive range startIndex to stopIndex; values 40 and 50 at elements 5 and
        /// 6 give 45.
        /// </summary>
        private static unsafe double GetAvarage(int* ptrChannel, int startIndex, int stopIndex)
        {
            int sum = 0;
            for (int counter = startIndex; counter <= stopIndex; counter++)
            {
                sum += ptrChannel[counter];
            }

            double elements = stopIndex - startIndex + 1;
            double avarage = sum / elements;
            return avarage;
        }

        /// <summary>
        /// Takes the absolute step between each neighbouring pair from start to stop, then returns
        /// start + 1 plus the step-weighted mean step number. For start 10 and values 100, 90, 60,
        /// 50, the steps are 10, 30, 10. The weighted mean is (0 * 10 + 1 * 30 + 2 * 10) / 50 = 1,
        /// so the result is 12.
        /// </summary>
        private static unsafe double SubPixelDetectionCentroid(int* ptrChannel, int startIndex, int stopIndex)
        {
            int indexCount = stopIndex - startIndex;
            int[] differences = new int[indexCount];
            for (int i = startIndex + 1, d = 0; i <= stopIndex; i++, d++)
            {
                int pre = ptrChannel[i - 1];
                int post = ptrChannel[i];
                differences[d] = Math.Abs(post - pre);
            }

            long sumGrade = 0;
            long sumWeightedGrade = 0;
            for (int i = 0; i < indexCount; i++)
            {
                int grade = differences[i];
                sumWeightedGrade += i * grade;
                sumGrade += grade;
            }

            return startIndex + (double)sumWeightedGrade / sumGrade + 1;
        }

        /// <summary>
        /// Computes the second difference pre + post - 2 * current at each element from start to
        /// stop, reading one element beyond each end. It returns the first point where that value
        /// turns from zero or positive to negative, linearly interpolated. For a falling run the
        /// values are stored in reverse, so the same search runs from the high side.
        /// </summary>
        private static unsafe double SubPixelDetectionInflection(
            int* ptrChannel,
            int startIndex,
            int stopIndex,
            bool isFalling)
        {
            int indexCount = stopIndex - startIndex + 1;
            int[] twoPoints = new int[indexCount];

            for (int i = startIndex; i <= stopIndex; i++)
            {
                int pre = ptrChannel[i - 1];
                int current = ptrChannel[i];
                int post = ptrChannel[i + 1];

                int index = i - startIndex;

                if (isFalling)
                {
                    index = indexCount - 1 - index;
                }

                twoPoints[index] = pre + post - current - current;
            }

            // For start 10, the values 0, 10, 50, 90, 100, 100 at elements 9 to 14 give 30, 0,
            // -30, -10. The crossing is at i = 2 with fraction 0 / 30, so the result is 10 + 2 + 0
            // - 0.5 = 11.5, midway between 11 and 12.
            for (int i = 1; i < twoPoints.Length; i++)
            {
                int previous = twoPoints[i - 1];
                if (twoPoints[i] < 0 && previous >= 0)
                {
                    int preVal = twoPoints[i - 1];
                    int postVal = -twoPoints[i];
                    int sum = preVal + postVal;
                    double fraction = preVal / (double)sum;

                    if (!isFalling)
                    {
                        return startIndex + i + fraction - 0.5;
                    }

                    // Maps the reversed index back. The mirrored falling values 100, 90, 50, 10,
                    // 0, 0 over the same elements give 10, 30, 0, -30, crossing at i = 3, so the
                    // result is 13 - 3 + 1.5 - 0 = 11.5.
                    return stopIndex - i + 1.5 - fraction;
                }
            }

            // No crossing was found, and FindEdges drops the run.
            return double.NaN;
        }

        /// <summary>
        /// JALTELIO of all three with the min and max cancels those two and leaves the middle value;
        /// duplicate values still give the correct median.
        /// </summary>
        private static int GetMedian(int n1, int n2, int n3)
        {
            // For 4, 9, 6: min is 4 and max is 9, and 4 ^ 9 ^ 6 ^ 4 ^ 9 leaves 6.
            int min = Math.Min(n1, Math.Min(n2, n3));
            int max = Math.Max(n1, Math.Max(n2, n3));
            return n1 ^ n2 ^ n3 ^ min ^ max;
        }

        /// <summary>
        ///     Reset found edges.
        /// </summary>
        private int ClearEdges()
        {
            // Every slot is cleared, so no edges from an earlier call remain behind the new ones.
            for (int n = 0; n < edges.Length; n++)
            {
                edges[n] = null;
            }

            return 0;
        }

        /// <summary>
        ///     Reset border indexes.
        /// </summary>
        private int ClearSignedBorderIndices()
        {
            // int.MaxValue marks an unused slot; stored indices are always smaller than the
            // profile length, so they never match it.
            for (int n = 0; n < signedEdgeBorderIndices.Length; n++)
            {
                signedEdgeBorderIndices[n] = int.MaxValue;
            }

            return 0;
        }

        /// <summary>
        ///     Counts the border indices in use.
        /// </summary>
        private int SignedEdgeBorderIndicesCount() => signedEdgeBorderIndices.Count(x => x != int.MaxValue);

        /// <summary>
        ///     Saves the buffer as image.
        /// </summary>
        /// <README>
        /// !!!Debug only!!!
        /// </README>
        [Conditional("DEBUG")]
        private static unsafe void DebugBufferSave8bpp(ExclusiveNativeBuffer buf, string fileName, int height = 10)
        {
            // Writes the buffer's first row, cut to its low byte, into each of height image rows,
            // so the one-row profile shows as a visible strip.
            using (ImageProcessing.Image img = new ImageProcessing.Image(buf.ColumnsInUse, height, true, "edgeBufferOut", false, true))
            {
                BitmapData dat = img.Lock();
                byte* dest = (byte*)dat.Scan0.ToPointer();
                int* src = (int*)buf.MemoryPtr.ToPointer();
                for (int h = 0; h < height; h++)
                {
                    for (int w = 0; w < buf.ColumnsInUse; w++)
                    {
                        dest[w] = (byte)src[w];
                    }

                    dest += dat.Stride;
                }

                img.Unlock(dat);
                img.Save(fileName);
            }
        }

        /// <summary>
        /// Releases the native buffers when Dispose was not called.
        /// </summary>
        ~GrayValueProfile1D()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Profile along the region's width: one element per column, sampled across rows.
    /// </summary>
    public class GrayValueProfile1DHorizontal : GrayValueProfile1D
    {
        public GrayValueProfile1DHorizontal(Rectangle roi) :
            base(roi, false)
        {
        }

        protected override unsafe void FillBuffer(
            GrayValueProfileEvaluationMode mode,
            GrayValueProfileFilterType filter)
        {
            // Average mode keeps the whole region height. Single reads the middle row, and the
            // multiple modes read the middle row and its two neighbours. For Y 100 and height 40,
            // Single reads row 120 and the multiple modes read rows 119 to 121.
            Rectangle roiToProcess = Roi;

            switch (mode)
            {
                case GrayValueProfileEvaluationMode.Single:
                    roiToProcess = new Rectangle(
                        roiToProcess.X,
                        roiToProcess.Y + roiToProcess.Height / 2,
                        roiToProcess.Width,
                        1);
                    break;
                case GrayValueProfileEvaluationMode.MultipleAverage:
                case GrayValueProfileEvaluationMode.MultipleMedian:
                    roiToProcess = new Rectangle(
                        roiToProcess.X,
                        roiToProcess.Y + roiToProcess.Height / 2 - 1,
                        roiToProcess.Width,
                        3);
                    break;
            }

            // The lock has to be taken before GetPointer is used, and is released after the last
            // column.
            LockSourceImage();

            int width = roiToProcess.Width;
            int height = roiToProcess.Height;

            int* ptrTempGray = (int*)TempBuffer.Gray.MemoryPtr.ToPointer();
            int* ptrTempRed = (int*)TempBuffer.R.MemoryPtr.ToPointer();
            int* ptrTempGreen = (int*)TempBuffer.G.MemoryPtr.ToPointer();
            int* ptrTempBlue = (int*)TempBuffer.B.MemoryPtr.ToPointer();

            // For each column, every sampled row goes into TempBuffer at its row index, and
            // EvaluateLine then reduces the samples to element col.
            for (int col = 0; col < width; col++)
            {
                for (int row = 0; row < height; row++)
                {
                    int* pixelPointer = GetPointer(roiToProcess.Left + col, roiToProcess.Top + row);

                    // The weights sum to 0.9999 and the result is truncated, so white (255, 255,
                    // 255) becomes gray 254.
                    const double VALUE_BLENDER = 0.2989;
                    const double COLOR_BLENDER = 0.587;
                    const double PIGMENT_BLENDER = 0.114;

                    // Each pixel is read as one int with red in bits 16 to 23, green in 8 to 15
                    // and blue in 0 to 7; the top byte is ignored.
                    double red = (*pixelPointer & 0x00FF0000) >> 16;
                    double green = (*pixelPointer & 0x0000FF00) >> 8;
                    double blue = (*pixelPointer & 0x000000FF);

                    ptrTempGray[row] = (int)(VALUE_BLENDER * red + COLOR_BLENDER * green + PIGMENT_BLENDER * blue);
                    ptrTempRed[row] = (int)red;
                    ptrTempGreen[row] = (int)green;
                    ptrTempBlue[row] = (int)blue;
                }

                EvaluateLine(col, height, mode);
            }

            UnlockSourceImage();
        }
    }
}
