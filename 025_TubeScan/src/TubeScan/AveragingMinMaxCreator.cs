/*
 * Builds the reference tolerance images by accumulating a set number of repeat images. AddImage
 * folds each image, after optional downsampling and an offset shift, into running per-channel
 * minimum and maximum buffers and into an edge feature map. When the configured repeat count is
 * reached, CalculateBuffers averages the min and max, blurs or copies them through the shared
 * scratch buffer m_Tmp, and splits them into signed gray and color planes for the fine inspection,
 * also for text and texture inspection when those are active. The diff and overlay methods then
 * compare these planes with the reference planes in tsMemory and render the differences as
 * coloured translucent overlays on the reference image. Setting changes and changes in buffer
 * geometry reset the accumulation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using NLog;

using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using Brilato;
using Brilato.Core;
using Brilato.Core.TextInspection;
using Brilato.Core.TextureInspection;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeResources;
using TubeSpeedAlgorithms;

namespace TubeScan
{
	/// <summary>
	/// Single shared instance reached through Instance; all buffers are owned here and reallocated
	/// together by InitBuffers, so the public properties and the diff methods only give meaningful
	/// data after at least one AddImage call.
	/// </summary>
	public class AveragingMinMaxCreator
    {
        #region Event Handling
        /// <summary>
        /// Both events start with an empty delegate, so they can be raised without a null check;
        /// ProcessFinished fires once when the last required image has been added, ProcessReset on
        /// every effective Reset.
        /// </summary>
        public event Action ProcessFinished = delegate { };
        public event Action ProcessReset = delegate { };
        #endregion
        
        #region Static Constructor
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created lazily by the Instance getter without locking; the constructor subscribes to the
        /// averaging settings, so creating a second instance would double the reactions to setting
        /// changes.
        /// </summary>
        private static AveragingMinMaxCreator s_instance = null;

        public static AveragingMinMaxCreator Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new AveragingMinMaxCreator();
                }
                return s_instance;
            }
        }
		#endregion

		#region Private Properties
		/// <summary>
		/// These service and settings accessors look up the registry on every access and use 'as',
		/// so a missing or differently typed entry yields null at the point of use.
		/// </summary>
		private static IStatusMessageService StatusMessageService
		{
			get { return ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService; }
		}

		private static IInspectionService InspectionService
		{
			get { return ServiceExtensions.Services[ServiceType.InspectionService] as IInspectionService; }
		}

		/// <summary>
		/// Global inspection settings; Upsample reads subsampling factors from here, whereas
		/// AddImage and CalculateBuffers read them from the per-repeat settings passed in.
		/// </summary>
		private static IInspectionSettings m_InspectionSettings
		{
			get { return ServiceExtensions.Settings[SettingsType.InspectionData] as IInspectionSettings; }
		}

		private static IReferenceImageService ReferenceImageService
        {
            get { return ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService; }
        }
		#endregion

		#region Private Fields
		/// <summary>
		/// Scratch buffer shared by several steps: CalculateBuffers writes blurred or copied
		/// min/max/avg data into it, and the diff methods clear it and accumulate per-pixel
		/// differences into it, so these calls must not overlap.
		/// </summary>
		private Native.ExclusiveNativeBuffer m_Tmp;
		private Native.ExclusiveNativeBufferGrRGBTuple m_GrRGBTempMin;
		private Native.ExclusiveNativeBufferGrRGBTuple m_GrRGBTempMax;

		/// <summary>
		/// Running per-channel minimum and maximum of all added images in 32-bit BGRA; m_MinBuffer
		/// also serves as the marker that all buffers have been allocated.
		/// </summary>
		private Native.ExclusiveNativeBuffer m_MinBuffer;
		private Native.ExclusiveNativeBuffer m_MaxBuffer;
		private Native.ExclusiveNativeBuffer m_AvgBuffer;
        private Native.ExclusiveNativeBufferGrRGBTuple m_GrRGBMin;
        private Native.ExclusiveNativeBufferGrRGBTuple m_GrRGBMax;
        private Native.ExclusiveNativeBufferGrRGBTuple m_GrRGBAvg;
        /// <summary>
        /// Edge feature maps: the byte map collects Canny edges from added images, the DWord map
        /// receives a 32-bit gray copy of it in CalculateBuffers and is used as the mask for
        /// blurring in the non-edge-tolerant mode.
        /// </summary>
        private Native.ExclusiveNativeBuffer m_FeatureMapDWord;
        private Native.ExclusiveNativeBuffer m_FeatureMapByte;
        private Native.ExclusiveNativeBuffer m_FeatureMapBuffer;
		/// <summary>
		/// In-use size of the unsubsampled input at allocation time; Upsample uses it as the target
		/// size when subsampling is enabled.
		/// </summary>
		private Size m_OriginalSize;

        /// <summary>
        /// contains the image count for which the min/max buffers where calculated.
        /// </summary>
        private int m_CalculationCount;

        /// <summary>
        /// contains the number of images which were added to the generator.
        /// </summary>
        private int m_imageCount;

        /// <summary>
        /// Edge-tolerant mode used for the last calculation; CalculateBuffers recalculates when the
        /// current mode differs, and the diff methods use it to choose which channels to compare.
        /// </summary>
        private bool m_edgeTolerantBuffers;

        /// <summary>
        /// Fetched once when the singleton is created; its RepeatIndex marks the first and last
        /// repeat used for averaging.
        /// </summary>
        private IRollCounterReadService m_RollCounter = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterReadService;

        /// <summary>
        /// Roll counter repeat indices of the first and latest added image; the start value also
        /// names the debug image folder.
        /// </summary>
        private int m_RepeatCounterStart;
        private int m_RepeatCounterStop;
        /// <summary>
        /// Counts unforced resets while averaging is active; only the forced path clears it, and
        /// more than 10 unforced resets stop the inspection.
        /// </summary>
        private int m_ResetCounter;
        
        /// <summary>
        /// Started and stopped around each AddImage, so it sums the accumulation time over all
        /// images until CalculateBuffers logs and restarts it.
        /// </summary>
        private Stopwatch m_Stopwatch = new Stopwatch();

        private AveragingSettings m_AveragingSettings = ServiceExtensions.Settings[SettingsType.AveragingSettings] as AveragingSettings;
        #endregion

        #region Private Constructor
        /// <summary>
        /// Private so that only Instance creates the object; the subscription makes setting changes
        /// take effect without further calls.
        /// </summary>
        private AveragingMinMaxCreator()
        {
            m_AveragingSettings.PropertyChanged += SettingsChanged;
        }
        #endregion

        /// <summary>
        /// A new repeat count or feature map rule makes already accumulated images invalid, so
        /// these force a full reset; enable and morphology size changes only invalidate the derived
        /// min/max images held by the inspection service.
        /// </summary>
        private void SettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case AveragingSettings.REPEAT_COUNT_PROPERTY:
                case AveragingSettings.AVERAGING_MAP_ALL_PROPERTY:
                    Reset(true);
                    break;
                case AveragingSettings.ENABLED_PROPERTY:
                    InspectionService.InvalidateMinMaxImages();
                    break;
                // Erosion and dilation sizes only feed CalculateBuffers, so the images are only
                // invalidated while averaging is enabled.
                case AveragingSettings.DILATION_SIZE_PROPERTY:
                case AveragingSettings.EROSION_SIZE_PROPERTY:
                    if (m_AveragingSettings.Enabled)
                    {
                        InspectionService.InvalidateMinMaxImages();
                    }
                    break;
            }
        }

        #region Properties
        public int CurImageCount { get { return m_imageCount; } }
                
        /// <summary>
        /// True once as many images have been added as RepeatCount requires; with RepeatCount 0 it
        /// is true from the start.
        /// </summary>
        public bool Ready
		{
			get
			{
				return m_imageCount >= m_AveragingSettings.RepeatCount;
			}
		}

		/// <summary>
		/// Each of these getters returns null until the buffers have been allocated, tested through
		/// m_MinBuffer because InitBuffers creates all of them in the same step.
		/// </summary>
		public Native.ExclusiveNativeBufferGrRGBTuple MinGrRGB
		{
			get
			{
				if (m_MinBuffer == null)
				{
					return null;
				}
				return m_GrRGBMin;
			}
		}

		public Native.ExclusiveNativeBufferGrRGBTuple MaxGrRGB
		{
			get
			{
				if (m_MinBuffer == null)
				{
					return null;
				}
				return m_GrRGBMax;
			}
		}

		public Native.ExclusiveNativeBufferGrRGBTuple AvgGrRGB
		{
			get
			{
				if (m_MinBuffer == null)
				{
					return null;
				}
				return m_GrRGBAvg;
			}
		}

		public Native.ExclusiveNativeBuffer FeatureMapDWord
		{
			get
			{
				if (m_MinBuffer == null)
				{
					return null;
				}
				return m_FeatureMapDWord;
			}
		}

		public Native.ExclusiveNativeBuffer FeatureMapByte
		{
			get
			{
				if (m_MinBuffer == null)
				{
					return null;
				}
				return m_FeatureMapByte;
			}
		}
		#endregion
        
        /// <summary>
        /// Clears the accumulation state; an unforced reset only acts while averaging is still
        /// incomplete, so a finished result survives it, whereas a forced reset always restarts
        /// counting.
        /// </summary>
        public void Reset(bool force)
        {
            if (force || m_imageCount < m_AveragingSettings.RepeatCount)
            {
                // Only while averaging is active and inspection runs does the user get a notice
                // and does the reset counter change.
                if (m_AveragingSettings.Active && InspectionService.InspectionEnabled)
                {
                    StatusMessageService.SetText(UserMessages.AVERAGING_RESET_REQUIRED, 3);
                    if (force)
                    {
                        m_ResetCounter = 0;
                    }
                    else
                    {
                        // Example: with averaging active, the eleventh unforced reset in a row
                        // makes the counter 11, which exceeds 10, so it goes back to 0, a popup is
                        // shown and the inspection is deactivated.
                        m_ResetCounter++;

                        if (m_ResetCounter > 10)
                        {
                            m_ResetCounter = 0; //ResetCounter wieder auf 0 setzen, damit die Avg abgeschalted werden kann. Sonst bleibt die Inspektion immer aus obwohl sie gewünscht ist
                            StatusMessageService.PopupMessage(UserMessages.AVERAGING_STOPPED);
                            TubeScanMain.Instance.DeactivateInspection(false);
                        }
                    }
                }
                // Counters, timing and repeat indices are cleared even when no notice is shown;
                // the buffer contents are not cleared here, PrefillBuffers does that when the next
                // first image arrives.
                m_imageCount = 0;
                m_CalculationCount = 0;
                m_Stopwatch.Reset();
                m_RepeatCounterStart = 0;
                m_RepeatCounterStop = 0;
                ProcessReset();
            }
        }
        
        /// <summary>
        /// Adds one image to the averaging and returns true only when averaging was already
        /// complete before this call; the call that completes it returns false after calculating
        /// the buffers and raising ProcessFinished. Exceptions are logged with the buffer geometry
        /// and rethrown.
        /// </summary>
        public bool AddImage(IRepeatSettings repeatSettings, Native.ExclusiveNativeBuffer aaInBuffer, Point offsetVector)
        {
			TubeContracts.Configuration.IInspectionSettings inspectionSettings = repeatSettings[SettingsType.InspectionData] as TubeContracts.Configuration.IInspectionSettings;

			// With subsampling, the input is first copied with the horizontal and vertical factors
			// into a shared downsampled buffer from tsMemory, and that copy is what gets
			// accumulated.
			Native.ExclusiveNativeBuffer inBuffer = inspectionSettings.SubsamplingIsEnabled ? tsMemory.Instance.mReferenceAveragingCloneDownsampled : aaInBuffer;
            if (inspectionSettings.SubsamplingIsEnabled)
            {
                Native.ExclusiveNativeBuffer.CloneData(aaInBuffer, inBuffer, inspectionSettings.SubsamplingHorizontal, inspectionSettings.SubsamplingVertical);
            }
            
            // Any change in size or in-use area, including the very first call, restarts counting
            // before the count is read below.
            if (BufferSizeChanged(inBuffer))
            {
                Reset(true);
            }

            // The finally block stops the stopwatch on every exit, including the early return and
            // rethrown exceptions.
            m_Stopwatch.Start();
            try
            {
                // Local copy of the count; it is compared against the field again by the
                // CompareExchange below to detect a concurrent reset.
                int count = m_imageCount;
                if (count >= m_AveragingSettings.RepeatCount)
                {
                    return true;
                }

                // The original, not downsampled, in-use size is passed so that Upsample can
                // restore overlays to full resolution.
                InitBuffers(inBuffer, new Size(aaInBuffer.ColumnsInUse, aaInBuffer.RowsInUse));

                // On the first image the start repeat is recorded and min is set to 255 and max to
                // 0, so the first Min and Max operations take the input values unchanged.
                if (count == 0)
                {
                    m_RepeatCounterStart = m_RollCounter.RepeatIndex;
                    PrefillBuffers();
                }

                if (count < m_AveragingSettings.RepeatCount)
                {
                    // Debug images go into a folder per start repeat; on the first image an
                    // existing folder is deleted, with failures ignored, so it only holds images
                    // of the current run.
                    if (m_AveragingSettings.GenerateAveragingDebugImages)
                    {
                        string dbgAveragingPath = Path.Combine(Directories.PathDebug, $"Averaging_{m_RepeatCounterStart}");
                        if (count == 0 && Directory.Exists(dbgAveragingPath))
                        {
                            try
                            {
                                Directory.Delete(dbgAveragingPath, true);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        Directory.CreateDirectory(dbgAveragingPath);
                        inBuffer.ToBitmap(false).Save(Path.Combine(dbgAveragingPath, $"Input_{count}.bmp"));
                    }

                    // Shows progress such as 3 of 10, using count + 1 because count is the number
                    // of images added before this one.
                    StatusMessageService.SetText(
                        string.Format(UserMessages.AVERAGING_COUNT, count + 1, m_AveragingSettings.RepeatCount),
                        5);
                    m_RepeatCounterStop = m_RollCounter.RepeatIndex;

                    // Min and Max are applied per channel with the same offset, so both buffers
                    // always cover the same image set.
                    PixelOperation(inBuffer, m_MinBuffer, offsetVector, Min);
                    PixelOperation(inBuffer, m_MaxBuffer, offsetVector, Max);
                    // The first image always contributes edges; later images only when
                    // AveragingMapAll is set.
                    if (m_AveragingSettings.AveragingMapAll || count == 0)
                    {
                        tsProductionData.Instance.CannyFeatureDetector.AddDetectedCannyEdges(inBuffer, m_FeatureMapByte, m_FeatureMapDWord, m_FeatureMapBuffer, offsetVector);
                    }

                    // CompareExchange writes count + 1 only if the field still holds count; if
                    // another thread reset or advanced it in the meantime, the accumulated buffers
                    // no longer match the counter and averaging restarts.
                    if (count != Interlocked.CompareExchange(ref m_imageCount, count + 1, count))
                    {
                        Reset(true);
                    }
                    else if (count + 1 >= m_AveragingSettings.RepeatCount)
                    {
                        // Reached exactly once per run, by the call that brings the count to
                        // RepeatCount; the min/max planes are built immediately before listeners
                        // are notified.
                        StatusMessageService.SetText(UserMessages.AVERAGING_DONE, 3);
                        log.Info("Averaging was done from repeat {0} to repeat {1}", m_RepeatCounterStart, m_RepeatCounterStop);

                        CalculateBuffers(repeatSettings); //repeatSetting hier hereinreichen zur aktuellen Darstellung enhanced minmax nutzen

                        ProcessFinished();
                    }
                }

                // Returned both for images still being accumulated and for the completing image.
                return false;
            }
            catch (Exception ex)
            {
                // CircularRowsMask + 1 is logged as the row count of the circular input buffer.
                log.Error(ex, "Averaging Exception: InBuffer: Stride={0} TopLine={1}, Rows={2}, {3}; FeatureMap: Stride={4}, {5}, Offset=({6},{7})",
                    inBuffer.Stride, inBuffer.TopLine, inBuffer.CircularRowsMask+1, inBuffer.ToString(), m_FeatureMapByte.Stride, m_FeatureMapByte.ToString(), offsetVector.X, offsetVector.Y);
                throw;
            }
            finally
            {
                m_Stopwatch.Stop();
            }
        }
        
		/// <summary>
		/// Allocates all working buffers when the width or height differs from the template,
		/// disposing the old ones first, then aligns every in-use area with the template; either
		/// change forces a reset because accumulated data no longer fit.
		/// </summary>
		private void InitBuffers(Native.ExclusiveNativeBuffer templateBuffer, Size origSize)
		{
            bool resetBuffers = false;

			int w = templateBuffer.Width;
			int h = templateBuffer.Height;
			// A null m_MinBuffer means nothing was allocated yet, so only then is disposal
			// skipped.
			if (m_MinBuffer == null || m_MinBuffer.Width != w || m_MinBuffer.Height != h)
            {
                if (m_MinBuffer != null)
				{
					m_MinBuffer.Dispose();
					m_MaxBuffer.Dispose();
					m_GrRGBMin.Dispose();
					m_GrRGBMax.Dispose();
					m_Tmp.Dispose();
                    m_FeatureMapByte.Dispose();
                    m_FeatureMapDWord.Dispose();
                    m_GrRGBAvg.Dispose();
                    m_GrRGBTempMax.Dispose();
                    m_GrRGBTempMin.Dispose();
				}
				m_Tmp = new Native.ExclusiveNativeBuffer("m_Tmp", w, h, false, 4);
				m_GrRGBTempMax = new Native.ExclusiveNativeBufferGrRGBTuple("m_GrRGBTempMax", w, h);
				m_GrRGBTempMin = new Native.ExclusiveNativeBufferGrRGBTuple("m_GrRGBTempMin", w, h);
				m_AvgBuffer = new Native.ExclusiveNativeBuffer("m_AvgBuffer", w, h, false, 4);
				m_MinBuffer = new Native.ExclusiveNativeBuffer("m_MinBuffer", w, h, false, 4);
				m_MaxBuffer = new Native.ExclusiveNativeBuffer("m_MaxBuffer", w, h, false, 4);
                m_FeatureMapByte = new Native.ExclusiveNativeBuffer("m_FeatureMapByte", w, h, false, 4);
                m_FeatureMapDWord = new Native.ExclusiveNativeBuffer("m_FeatureMapDWord", w, h, false, 4);
                m_FeatureMapBuffer = new Native.ExclusiveNativeBuffer("m_FeatureMapBuffer", w, h, false, 4);
				m_GrRGBMin = new Native.ExclusiveNativeBufferGrRGBTuple("m_GrRGBMin", w, h);
				m_GrRGBMax = new Native.ExclusiveNativeBufferGrRGBTuple("m_GrRGBMin", w, h);
				m_GrRGBAvg = new Native.ExclusiveNativeBufferGrRGBTuple("m_GrRGBAvg", w, h);
				// Recorded only on reallocation, so a later change of input in-use size without a
				// size change keeps the earlier original size.
				m_OriginalSize = origSize;
                resetBuffers = true;
			}
            // The in-use area can change without a change of allocated size; all buffers get the
            // same columns and rows so later loops stay in bounds of each other.
            if (m_MinBuffer.ColumnsInUse != templateBuffer.ColumnsInUse || m_MinBuffer.RowsInUse != templateBuffer.RowsInUse)
            {
                m_MinBuffer.ColumnsInUse = m_MaxBuffer.ColumnsInUse = m_GrRGBMin.ColumnsInUse = m_GrRGBMax.ColumnsInUse = templateBuffer.ColumnsInUse;
                m_MinBuffer.RowsInUse = m_MaxBuffer.RowsInUse = m_GrRGBMin.RowsInUse = m_GrRGBMax.RowsInUse = templateBuffer.RowsInUse;

                m_Tmp.ColumnsInUse = m_MinBuffer.ColumnsInUse;
                m_Tmp.RowsInUse = m_MinBuffer.RowsInUse;

                m_AvgBuffer.ColumnsInUse = m_GrRGBAvg.ColumnsInUse = m_FeatureMapByte.ColumnsInUse = m_FeatureMapDWord.ColumnsInUse = m_FeatureMapBuffer.ColumnsInUse = m_Tmp.ColumnsInUse;
                m_AvgBuffer.RowsInUse = m_GrRGBAvg.RowsInUse = m_FeatureMapByte.RowsInUse = m_FeatureMapDWord.RowsInUse = m_FeatureMapBuffer.RowsInUse = m_Tmp.RowsInUse;
                m_GrRGBTempMin.ColumnsInUse = m_GrRGBTempMax.ColumnsInUse = m_Tmp.ColumnsInUse;
                m_GrRGBTempMin.RowsInUse = m_GrRGBTempMax.RowsInUse = m_Tmp.RowsInUse;

                resetBuffers = true;
            }

            if (resetBuffers)
            {
                Reset(true);
            }
		}

        /// <summary>
        /// Same tests as InitBuffers on size and in-use area, used by AddImage to reset before
        /// reading the count.
        /// </summary>
        private bool BufferSizeChanged(Native.ExclusiveNativeBuffer buf)
        {
            return m_MinBuffer == null
                || m_MinBuffer.Width != buf.Width || m_MinBuffer.Height != buf.Height
                || m_MinBuffer.ColumnsInUse != buf.ColumnsInUse || m_MinBuffer.RowsInUse != buf.RowsInUse;
        }

		/// <summary>
		/// Must run before the first Min/Max operation: 255 is the neutral start for a minimum and
		/// 0 for a maximum.
		/// </summary>
		private void PrefillBuffers()
		{
			m_MinBuffer.Fill(255);
			m_MaxBuffer.Fill(0);
            m_FeatureMapByte.Fill(255); //die Minbasierten Featuremaps haben weiße Kanten, statt schwarz. Die Minbuffer/Maxbuffer Daten müssen entsprechend invertiert werden. Die Featuremaps sind weiterhin 32 Bit.
		}

        /// <summary>
        /// Builds the planes on request, only when averaging is enabled for these repeat settings
        /// and enough images were added; CalculateBuffers itself skips work already done.
        /// </summary>
        public void GenerateMinMaxImages(IRepeatSettings repeatSettings)
        {
            if ((repeatSettings[SettingsType.AveragingSettings] as IAveragingSettings).Enabled && Ready)
            {
                CalculateBuffers(repeatSettings);
            }
        }

		/// <summary>
		/// Turns the accumulated min and max into signed min, max and average planes for
		/// inspection. It only runs when images were added since the last calculation or the
		/// edge-tolerant mode changed; afterwards m_CalculationCount equals m_imageCount, so
		/// repeated calls do nothing until more images arrive.
		/// </summary>
		private void CalculateBuffers(IRepeatSettings repeatSettings)
		{
			TubeContracts.Configuration.IInspectionSettings inspectionSettings = repeatSettings[SettingsType.InspectionData] as TubeContracts.Configuration.IInspectionSettings;
			ILightInspectionSetting repeatLightSettings = repeatSettings[SettingsType.LightInspectionData] as ILightInspectionSetting;
			IColorInspectionSetting repeatColorSettings = repeatSettings[SettingsType.ColorInspectionData] as IColorInspectionSetting;
			IAveragingSettings repeatAveragingSettings = repeatSettings[SettingsType.AveragingSettings] as IAveragingSettings;

			bool edgeTolerantBuffer = inspectionSettings.EdgeTolerantMode;
            // && binds tighter than ||, so this reads: (images exist and some are not yet
            // calculated) or the mode changed.
            if (m_imageCount > 0 && m_CalculationCount < m_imageCount || m_edgeTolerantBuffers != edgeTolerantBuffer)
            {
                log.Trace("Averaging over {1} images took {0}ms", m_Stopwatch.ElapsedMilliseconds, m_imageCount);
                m_Stopwatch.Restart();

                m_edgeTolerantBuffers = edgeTolerantBuffer;

                // Per channel average of the min and max buffers, needed before the average plane
                // is split below.
                Avg(m_MinBuffer, m_MaxBuffer, m_AvgBuffer); //liefert nun den kompletten AVG-Buffer
                // The 32-bit copy of the byte map is the mask used by the blur in the
                // non-edge-tolerant branch, so it has to be refreshed first.
                m_FeatureMapByte.CopyTo32Gray(m_FeatureMapDWord);

                TextInspectionControl textInspectionController = TextInspectionControl.Instance;
                TextureInspectionControl textureInspectionController = TextureInspectionControl.Instance;

                // The edge-tolerant branch uses the GrG variants with red and green tolerances and
                // keeps only gray and green planes; the other branch uses the GrRGB variants with
                // gray, red, green and blue tolerances.
                if (m_edgeTolerantBuffers)
                {
					//min/max berechenen 25.02.22
					if (inspectionSettings.EnableBlurring)
                    {
                        // Each of min, max and avg goes through m_Tmp in turn, blurred or copied,
                        // so each step reuses the scratch buffer written by the previous one.
                        nqAlgorithms.fastBlur3x3BGRA(m_MinBuffer, m_Tmp);
                    }
                    else
                    {
                        Native.ExclusiveNativeBuffer.CloneData(m_MinBuffer, m_Tmp);
                    }

                    // The min input produces m_GrRGBMin, with m_GrRGBAvg and the two temporary
                    // tuples passed along; erosion and dilation sizes are each passed twice.
                    TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrGCreateMinMaxSigned(
                        repeatSettings,
                        null,
                        m_Tmp, 
                        m_GrRGBMin,
                        m_GrRGBAvg,
                        m_GrRGBTempMin,
                        m_GrRGBTempMax,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.DilationSize,
						repeatAveragingSettings.DilationSize,
						repeatLightSettings.LightToleranceRed,
						repeatLightSettings.LightToleranceGreen,
							repeatColorSettings.ColorToleranceRed,
							repeatColorSettings.ColorToleranceGreen
							);
                    
					if (inspectionSettings.EnableBlurring)
					{
                        nqAlgorithms.fastBlur3x3BGRA(m_MaxBuffer, m_Tmp);
                    }
                    else
                    {
                        Native.ExclusiveNativeBuffer.CloneData(m_MaxBuffer, m_Tmp);
                    }
                    // The max input is processed with m_GrRGBAvg and m_GrRGBMax in the output
                    // positions, mirroring the call for the min input.
                    TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrGCreateMinMaxSigned(
                        repeatSettings,
                        null,
                        m_Tmp,
                        m_GrRGBAvg, 
                        m_GrRGBMax,
                        m_GrRGBTempMin,
                        m_GrRGBTempMax,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.DilationSize,
						repeatAveragingSettings.DilationSize,
						repeatLightSettings.LightToleranceRed,
						repeatLightSettings.LightToleranceGreen,
							repeatColorSettings.ColorToleranceRed,
							repeatColorSettings.ColorToleranceGreen
					);

					if (inspectionSettings.EnableBlurring)
					{
                        nqAlgorithms.fastBlur3x3BGRA(m_AvgBuffer, m_Tmp);
                    }
                    else
                    {
                        Native.ExclusiveNativeBuffer.CloneData(m_AvgBuffer, m_Tmp);
                    }

					// Splits the average into signed planes using the configured RGB to gray
					// weights; this comes last, after both create calls above have received
					// m_GrRGBAvg.
					nqAlgorithms.fastBGRASplitToGrGSignedByte(m_Tmp, m_GrRGBAvg,
                        inspectionSettings.RGB_to_Grayscale_WeightForRedChannel, inspectionSettings.RGB_to_Grayscale_WeightForGreenChannel, inspectionSettings.RGB_to_Grayscale_WeightForBlueChannel);

                    // Setting the B and R in-use areas to zero makes later loops over these planes
                    // process no pixels of them.
                    m_GrRGBAvg.B.ColumnsInUse = m_GrRGBMax.B.ColumnsInUse = m_GrRGBMin.B.ColumnsInUse 
                        = m_GrRGBAvg.R.ColumnsInUse = m_GrRGBMax.R.ColumnsInUse = m_GrRGBMin.R.ColumnsInUse = 0; //Grey only

                    m_GrRGBAvg.B.RowsInUse = m_GrRGBMax.B.RowsInUse = m_GrRGBMin.B.RowsInUse
                        = m_GrRGBAvg.R.RowsInUse = m_GrRGBMax.R.RowsInUse = m_GrRGBMin.R.RowsInUse = 0; //Grey only

					//min/max berechenen 25.02.22
				}
                else
                {
					//min/max berechenen 25.02.22, keine Änderung, aber vorher kein Blurring vorhanden, jetzt schon
					if (inspectionSettings.EnableBlurring)
					{
                        // Blurring here takes the 32-bit feature map as an extra input, unlike the
                        // edge-tolerant branch.
                        nqAlgorithms.fastBlur3x3BGRAWithAndMap(m_FeatureMapDWord, m_MinBuffer, m_Tmp);
                    }
                    else
                    {
                        Native.ExclusiveNativeBuffer.CloneData(m_MinBuffer, m_Tmp);
                    }
                    // Same order as the edge-tolerant branch: min plane first, then max, then the
                    // average split, all through m_Tmp.
                    TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrRGBCreateMinMaxSigned(
                        repeatSettings,
                        null,
						m_Tmp, 
                        m_GrRGBMin,
                        m_GrRGBAvg,
                        m_GrRGBTempMin,
                        m_GrRGBTempMax,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.DilationSize,
						repeatAveragingSettings.DilationSize,
						repeatLightSettings.LightToleranceGray,
						repeatLightSettings.LightToleranceRed,
						repeatLightSettings.LightToleranceGreen,
						repeatLightSettings.LightToleranceBlue,
						repeatColorSettings.ColorToleranceGray,
						repeatColorSettings.ColorToleranceRed,
						repeatColorSettings.ColorToleranceGreen,
						repeatColorSettings.ColorToleranceBlue
					);

					if (inspectionSettings.EnableBlurring)
					{
                        nqAlgorithms.fastBlur3x3BGRAWithAndMap(m_FeatureMapDWord, m_MaxBuffer, m_Tmp);
                    }
                    else
                    {
                        Native.ExclusiveNativeBuffer.CloneData(m_MaxBuffer, m_Tmp);
                    }
                    TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrRGBCreateMinMaxSigned(
                        repeatSettings,
                        null,
						m_Tmp, 
                        m_GrRGBAvg,
                        m_GrRGBMax,
                        m_GrRGBTempMin,
                        m_GrRGBTempMax,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.ErosionSize,
						repeatAveragingSettings.DilationSize,
						repeatAveragingSettings.DilationSize,
						repeatLightSettings.LightToleranceGray,
						repeatLightSettings.LightToleranceRed,
						repeatLightSettings.LightToleranceGreen,
						repeatLightSettings.LightToleranceBlue,
						repeatColorSettings.ColorToleranceGray,
						repeatColorSettings.ColorToleranceRed,
						repeatColorSettings.ColorToleranceGreen,
						repeatColorSettings.ColorToleranceBlue
					);

					if (inspectionSettings.EnableBlurring)
					{
                        nqAlgorithms.fastBlur3x3BGRAWithAndMap(m_FeatureMapDWord, m_AvgBuffer, m_Tmp);
                    }
                    else
                    {
                        Native.ExclusiveNativeBuffer.CloneData(m_AvgBuffer, m_Tmp);
                    }

					//min/max berechenen 25.02.22 RGB-Split in Brightfield-Farben kommt in der nächsten Zeile, hier keine Änderung außer einfaches Blurring
					nqAlgorithms.fastBGRASplitToGrBGRSignedByte(m_Tmp, m_GrRGBAvg, inspectionSettings.RGB_to_Grayscale_WeightForRedChannel, inspectionSettings.RGB_to_Grayscale_WeightForGreenChannel, inspectionSettings.RGB_to_Grayscale_WeightForBlueChannel);
				}

				//TextInspection
				if (textInspectionController.IsActive)
                {
                    // The blurred reference copy or the plain reference clone is chosen according
                    // to the controller's blurring flag.
                    Native.ExclusiveNativeBuffer refBuffer;
                    if (textInspectionController.ApplyBlurring)
                    {
                        refBuffer = tsMemory.Instance.mReferenceCloneCopy;
                    }
                    else
                    {
                        refBuffer = tsMemory.Instance.mReferenceClone;
                    }

                    // Text inspection receives m_GrRGBMin and m_GrRGBMax after they hold the
                    // averaging result, with its own light and colour tolerances and the tsMemory
                    // temporary tuples; the mode again selects GrG or GrRGB.
                    if (m_edgeTolerantBuffers)
                    {
                        TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrGCreateMinMaxSigned(
                            repeatSettings,
                            null,
                        refBuffer,
                        m_GrRGBMin,
                        m_GrRGBMax,
                        tsMemory.Instance.mMinRefGrRGBTmp,
                        tsMemory.Instance.mMaxRefGrRGBTmp,
                                textInspectionController.Settings.LightTolerances.Red,
                                textInspectionController.Settings.LightTolerances.Green,
                                textInspectionController.Settings.ColorTolerances.Red,
                                textInspectionController.Settings.ColorTolerances.Green
                        );
                    }
                    else
                    {
						TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrRGBCreateMinMaxSigned(
                            repeatSettings,
                            null,
                        refBuffer,
                        m_GrRGBMin,
                        m_GrRGBMax,
                        tsMemory.Instance.mMinRefGrRGBTmp,
                        tsMemory.Instance.mMaxRefGrRGBTmp,
                                textInspectionController.Settings.LightTolerances.Gray,
                                textInspectionController.Settings.LightTolerances.Red,
                                textInspectionController.Settings.LightTolerances.Green,
                                textInspectionController.Settings.LightTolerances.Blue,
                                textInspectionController.Settings.ColorTolerances.Gray,
                                textInspectionController.Settings.ColorTolerances.Red,
                                textInspectionController.Settings.ColorTolerances.Green,
                                textInspectionController.Settings.ColorTolerances.Blue
                        );
                    }
                }

                //TextureInspection
				if (textureInspectionController.IsActive)
                {
                    // Same selection of reference buffer as for text inspection, here by the
                    // texture controller's blurring flag.
                    Native.ExclusiveNativeBuffer refBuffer;
                    if (textureInspectionController.ApplyBlurring)
                    {
                        refBuffer = tsMemory.Instance.mReferenceCloneCopy;
                    }
                    else
                    {
                        refBuffer = tsMemory.Instance.mReferenceClone;
                    }

                    if (m_edgeTolerantBuffers)
                    {
                        // The texture controller is passed as an extra argument ahead of the
                        // buffers, otherwise the arguments follow the text inspection calls.
                        TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrGCreateMinMaxSigned(
                            repeatSettings,
                            textureInspectionController,
                            null,
                            refBuffer,
                            m_GrRGBMin,
                            m_GrRGBMax,
                            tsMemory.Instance.mMinRefGrRGBTmp,
                            tsMemory.Instance.mMaxRefGrRGBTmp,
                            textureInspectionController.Settings.LightTolerances.Red,
                            textureInspectionController.Settings.LightTolerances.Green,
                            textureInspectionController.Settings.ColorTolerances.Red,
                            textureInspectionController.Settings.ColorTolerances.Green
						);
                    }
                    else
                    {
                        TubeScanMain.Instance.m_RepeatInspection.FineInspection.ProfiledGrRGBCreateMinMaxSigned(
                            repeatSettings,
                            textureInspectionController,
                            null,
                            refBuffer,
                            m_GrRGBMin,
                            m_GrRGBMax,
                            tsMemory.Instance.mMinRefGrRGBTmp,
                            tsMemory.Instance.mMaxRefGrRGBTmp,
                                textureInspectionController.Settings.LightTolerances.Gray,
                                textureInspectionController.Settings.LightTolerances.Red,
                                textureInspectionController.Settings.LightTolerances.Green,
                                textureInspectionController.Settings.LightTolerances.Blue,
                                textureInspectionController.Settings.ColorTolerances.Gray,
                                textureInspectionController.Settings.ColorTolerances.Red,
                                textureInspectionController.Settings.ColorTolerances.Green,
                                textureInspectionController.Settings.ColorTolerances.Blue
                        );
                    }
                }
                // Marks the current count as calculated so the guard above skips further calls
                // until new images arrive or a reset clears it.
                m_CalculationCount = m_imageCount;

                log.Trace("Buffer splitting took {0}ms", m_Stopwatch.ElapsedMilliseconds);

				// Writes the resulting planes, both feature maps and, if one is set, the reference
				// image into the folder of this averaging run.
				if (repeatAveragingSettings.GenerateAveragingDebugImages)
				{
					string dbgAveragingPath = Path.Combine(Directories.PathDebug, $"Averaging_{m_RepeatCounterStart}");
					Directory.CreateDirectory(dbgAveragingPath);
					nqUtilities.SaveMultichannelColorBuffers(m_GrRGBMax, dbgAveragingPath, "AveragingMaxRef{0}.bmp");
					nqUtilities.SaveMultichannelColorBuffers(m_GrRGBMin, dbgAveragingPath, "AveragingMinRef{0}.bmp");
					nqUtilities.SaveMultichannelColorBuffers(m_GrRGBAvg, dbgAveragingPath, "AveragingAvgRef{0}.bmp");

					m_FeatureMapDWord.ToBitmap(false).Save(Path.Combine(dbgAveragingPath, "AveragingFeatureMapDWord.bmp"));
					m_FeatureMapByte.AsGrayscaleToBitmap(false).Save(Path.Combine(dbgAveragingPath, "AveragingFeatureMapByte.bmp"));

                    TubeContracts.Inspection.ReferenceImage.IReferenceRepeatInfo info = ReferenceImageService.ReferenceImageInfo;
					if (info.IsEmpty == false)
					{
						info.CurrentSelection.ToBitmap(info.ColumnsInUse, info.RowsInUse, false).Save(Path.Combine(dbgAveragingPath, "Reference.bmp"));
					}
				}
            }
        }

        /// <summary>
        /// Compares the reference minimum planes with the averaged minimum planes and returns a
        /// coloured overlay of where the reference minimum lies above the averaged one, upsampled
        /// to original size if subsampling is enabled.
        /// </summary>
        public Bitmap CalculateMinDiff()
        {
            // m_Tmp collects the largest difference per pixel over all compared channels, so it
            // must start at zero.
            m_Tmp.Fill(0);

            // #874: This logic must match the one in inspection precheck
            if (m_edgeTolerantBuffers)
            {
                // Only green and gray are compared in edge-tolerant mode, matching the planes that
                // CalculateBuffers left in use.
                GetMaxDefectDiff(m_GrRGBMin.G, tsMemory.Instance.MinRefGrRGB.G, m_Tmp);
                GetMaxDefectDiff(m_GrRGBMin.Gray, tsMemory.Instance.MinRefGrRGB.Gray, m_Tmp);
            }
            else
            {
                GetMaxDefectDiff(m_GrRGBMin.R, tsMemory.Instance.MinRefGrRGB.R, m_Tmp);
                GetMaxDefectDiff(m_GrRGBMin.G, tsMemory.Instance.MinRefGrRGB.G, m_Tmp);
                GetMaxDefectDiff(m_GrRGBMin.B, tsMemory.Instance.MinRefGrRGB.B, m_Tmp);
                GetMaxDefectDiff(m_GrRGBMin.Gray, tsMemory.Instance.MinRefGrRGB.Gray, m_Tmp);
            }

            // The colorized buffer is a new buffer owned here and disposed once the bitmap has
            // been made.
            Native.ExclusiveNativeBuffer colorized = Colorize(m_AveragingSettings.MinOverlayColor.ToArgb());
            try
            {
                return Upsample(colorized);
            }
            finally
            {
                colorized.Dispose();
            }
        }

        /// <summary>
        /// Counterpart of CalculateMinDiff: marks where the averaged maximum lies above the
        /// reference maximum, using the max overlay colour.
        /// </summary>
        public Bitmap CalculateMaxDiff()
        {
            m_Tmp.Fill(0);

            // #874: This logic must match the one in inspection precheck
            if (m_edgeTolerantBuffers)
            {
                GetMaxDefectDiff(tsMemory.Instance.MaxRefGrRGB.G, m_GrRGBMax.G, m_Tmp);
                GetMaxDefectDiff(tsMemory.Instance.MaxRefGrRGB.Gray, m_GrRGBMax.Gray, m_Tmp);
            }
            else
            {
                GetMaxDefectDiff(tsMemory.Instance.MaxRefGrRGB.R, m_GrRGBMax.R, m_Tmp);
                GetMaxDefectDiff(tsMemory.Instance.MaxRefGrRGB.G, m_GrRGBMax.G, m_Tmp);
                GetMaxDefectDiff(tsMemory.Instance.MaxRefGrRGB.B, m_GrRGBMax.B, m_Tmp);
                GetMaxDefectDiff(tsMemory.Instance.MaxRefGrRGB.Gray, m_GrRGBMax.Gray, m_Tmp);
            }

            Native.ExclusiveNativeBuffer colorized = Colorize(m_AveragingSettings.MaxOverlayColor.ToArgb());
            try
            {
                return Upsample(colorized);
            }
            finally
            {
                colorized.Dispose();
            }
        }

        /// <summary>
        /// Draws the min and/or max difference overlays onto a 32-bit copy of the reference image
        /// and returns it as a new buffer, optionally cropped to area. Returns null when there is
        /// no reference image, averaging is not ready or not active, or when drawing throws.
        /// </summary>
        public Native.ExclusiveNativeBuffer DrawAveragingOverlay(bool drawBackground, bool min, bool max, Rectangle? area = null)
        {
            IExclusiveNativeBuffer refBuf = ReferenceImageService.ReferenceImage;
            if (refBuf != null && Ready && m_AveragingSettings.Active)
            {
                //----------------------------------------------------------
                // #665: recreate #719: InvalidateMinMaxImages causes exception that is unreproducible
                Rectangle region = new Rectangle(0, 0, refBuf.ColumnsInUse, refBuf.RowsInUse);
                // The region is the reference's in-use area, used both for the background fill and
                // for clipping the diff bitmaps.
                Bitmap bmp = null;
                try
                {
                    bmp = refBuf.ToBitmap(false); // ensure 32bpp
                    using (Graphics gfx = Graphics.FromImage(bmp))
                    {
                        // The background is only painted if at least one overlay is requested.
                        if (drawBackground && (min || max))
                        {
                            gfx.FillRectangle(new SolidBrush(m_AveragingSettings.BackgroundColor), region);
                        }
                        // The max overlay is drawn first and the min overlay over it, so where
                        // both mark a pixel the min colour is blended on top.
                        if (max)
                        {
                            using (Bitmap diff = CalculateMaxDiff())
                            using (Bitmap tmp = diff.Clone(region, PixelFormat.Format32bppArgb))
                            {
                                gfx.DrawImage(tmp, region.Location);
                            }
                        }
                        if (min)
                        {
                            using (Bitmap diff = CalculateMinDiff())
                            using (Bitmap tmp = diff.Clone(region, PixelFormat.Format32bppArgb))
                            {
                                gfx.DrawImage(tmp, region.Location);
                            }
                        }
                    }
                    // The full image is drawn first and only then cropped, so the crop rectangle
                    // is in reference coordinates.
                    if (area != null)
                    {
                        Bitmap tmpb = bmp.Clone(area.Value, bmp.PixelFormat);
                        bmp.Dispose();
                        bmp = tmpb;
                    }
                    // The buffer is created from the bitmap before the finally block disposes the
                    // bitmap.
                    return Native.ExclusiveNativeBuffer.CreateFromBitmap(bmp);
                }
                catch (Exception ex)
                {
                    // Any drawing failure is logged with the region size and ends in the null
                    // return below.
                    log.Warn(ex, "Issue #665 catched here, since not reproducible. Width={0}, Height={1}", region.Width, region.Height);
                }
                finally
                {
                    bmp?.Dispose();
                }
            }
            return null;
        }

        /// <summary>
        /// With subsampling, the overlay is enlarged by nearest neighbour to m_OriginalSize using
        /// the global subsampling factors; otherwise it is converted directly.
        /// </summary>
        private Bitmap Upsample(Native.ExclusiveNativeBuffer buf)
        {
            if (m_InspectionSettings.SubsamplingIsEnabled)
            {
                Native.ExclusiveNativeBuffer upsampled =
                    new Native.ExclusiveNativeBuffer("Upsample", m_OriginalSize.Width, m_OriginalSize.Height, false, 4);
                try
                {
                    upsampled.UpsampleNN(buf, 0,
                        m_InspectionSettings.SubsamplingHorizontal, m_InspectionSettings.SubsamplingVertical);
                    return upsampled.ToBitmap(false, applyMask: true);
                }
                finally
                {
                    upsampled.Dispose();
                }
            }
            else
            {
                return buf.ToBitmap(false, applyMask: true);
            }
        }
        
        /// <summary>
        /// Convert single channel buffer in BGRA from 0..255 to
        /// color channel is 0..255, alpha is values proportional
        /// </summary>
        public unsafe Native.ExclusiveNativeBuffer Colorize(int color)
        {
            // Only the RGB part of the colour is kept; alpha is filled from the difference value
            // below.
            color &= 0xFFFFFF;

            // Works on a new buffer with m_Tmp's layout, so m_Tmp itself keeps the raw
            // differences.
            Native.ExclusiveNativeBuffer buf = m_Tmp.CloneEmpty();
            m_Tmp.CopyTo32Gray(buf);

            int columns = m_Tmp.ColumnsInUse;
            int rows = m_Tmp.RowsInUse;

            double difAmp = m_AveragingSettings.DifferenceAmplificationFactor;

            IntPtr bufPtr = buf.MemoryPtr;
            // Stride in pixels; the row offset is multiplied by 4 again to address bytes. Row j
            // starts at j * Stride bytes.
            int stride = m_Tmp.Stride / sizeof(uint);
            for (int j = 0; j < rows; j++)
            {
                long offset = stride * j;

                uint* pp = (uint*)((byte*)(bufPtr.ToPointer()) + (offset * 4));

                for (int i = 0; i < columns; i++)
                {
                    // Only the low byte carries the difference after the gray copy.
                    uint value = pp[i] & 0xFF; // 0 .. 255 unsigned
                    if (value > 0)
                    {
                        // amplify difference to see differences on the result image better (default factor = 10)
                        double tempVal = (double)value * difAmp;
                        if (tempVal > 255)
                        {
                            value = 0xFF;
                        }
                        else
                        {
                            value = (uint)tempVal;
                        }
						// Example: value 12 with factor 10 gives 120, so the pixel is the overlay
						// colour with alpha 120; value 30 gives 300, clamped to alpha 255.
						pp[i] = (uint)color | value << 24;
                    }
                    else
                    {
                        // Pixels without difference become fully transparent.
                        pp[i] = 0;
                    }
                }
            }
            return buf;
        }

        /// <summary>
        /// Raises each destination byte to the difference second minus first where the second plane
        /// is higher; pixels where it is lower or equal leave the destination unchanged. Geometry,
        /// stride and in-use area are taken from the first plane for all three buffers.
        /// </summary>
        public unsafe byte GetMaxDefectDiff(Native.ExclusiveNativeBuffer aMin,
            Native.ExclusiveNativeBuffer aMax, Native.ExclusiveNativeBuffer aDest)
        {
            int columns = aMin.ColumnsInUse;
            int rows = aMin.RowsInUse;

            byte max = 0;

            IntPtr minPtr = aMin.MemoryPtr;
            IntPtr maxPtr = aMax.MemoryPtr;
            IntPtr destPtr = aDest.MemoryPtr;
            int stride = aMin.Stride;
            for (int j = 0; j < rows; j++)
            {
                long offset = stride * j;
                byte* pMin = (byte*)(minPtr.ToPointer()) + offset;
                byte* pMax = (byte*)(maxPtr.ToPointer()) + offset;
                byte* pDest = (byte*)(destPtr.ToPointer()) + offset;
                for (int i = 0; i < columns; i++)
                {
                    // Adding 128 and masking maps the signed byte range to unsigned: -128 (0x80)
                    // becomes 0, 0 becomes 128, 127 becomes 255, so the comparison below keeps
                    // signed order.
                    uint min = (uint)(pMin[i] + 128) & 0xFF; // 0 .. 255 unsigned
                    uint max1 = (uint)(pMax[i] + 128) & 0xFF; // 0 .. 255 unsigned

                    // Example: first plane byte -10 maps to 118 and second plane byte 5 maps to
                    // 133, so the difference is 15.
                    if (max1 > min)
                    {
                        byte diff = (byte)(max1 - min);
                        // Keeps the largest difference seen so far, so calling this once per
                        // channel leaves the per-pixel maximum over all channels in the
                        // destination.
                        if (pDest[i] < diff)
                        {
                            pDest[i] = diff;
                        }

                        if (pDest[i] > max)
                        {
                            max = diff;
                        }
                    }
                }
            }
            return max;
        }

        /// <summary>
        /// Per-pixel combine function: receives the new source pixel and the stored value and
        /// returns the value to store.
        /// </summary>
        private delegate uint PixelOp(uint nextValue, uint oldValue);

        /// <summary>
        /// Combines each row of a circular input buffer into the output row at the same index,
        /// applying the offset vector to the input position. Rows run in parallel and each thread
        /// writes only its own output row.
        /// </summary>
        private unsafe void PixelOperation(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer, Point offsetVector, PixelOp operation)
        {
            IntPtr inPtr = aInBuffer.MemoryPtr;
            IntPtr outPtr = aOutBuffer.MemoryPtr;

            uint* ptrLineStartDst = (uint*)outPtr;
            uint* ptrLineStartSrc = (uint*)inPtr;

            System.Threading.Tasks.Parallel.For(0, aInBuffer.RowsInUse, (int y) => {

                // Black moving lines on geometry images fix: Proper hantling of circular buffer
                uint* ptrSrcInLine = (uint*)((byte*)ptrLineStartSrc + ((y + aInBuffer.TopLine + offsetVector.Y) & aInBuffer.CircularRowsMask) * aInBuffer.Width * 4);
                // Output rows are packed Width pixels apart, while the input row is found through
                // the circular mask. Example: TopLine 1020, y 10, offset.Y 0 and mask 1023 read
                // input row 1030 & 1023 = 6.
                uint* ptrDstOutLine = ptrLineStartDst + y * aOutBuffer.Width;

                // A negative X offset starts later in the output so the source column never goes
                // below 0.
                for (int x = offsetVector.X < 0 ? -offsetVector.X : 0; x < aInBuffer.ColumnsInUse; x++)
                {
                    int srcX = x + offsetVector.X;
                    // Ends this row once the shifted source column passes the in-use width.
                    // Example: offset.X 3 with 100 columns fills output columns 0 to 96, leaving
                    // 97 to 99 as they were.
                    if (srcX >= aInBuffer.ColumnsInUse)
                    {
                        // No more input pixel
                        return;
                    }

                    //----------------------------------------------------------
                    uint* ptrToSrcValue = ptrSrcInLine + srcX;
                    uint* ptrToDstValue = ptrDstOutLine + x;

                    uint valueFromSrc = *ptrToSrcValue; //max-wert aus inbuffer
                    uint valueFromDst = *ptrToDstValue; //min-wert aus outbuffer

                    *ptrToDstValue = operation(valueFromSrc, valueFromDst);
                }
            });
        }

        /// <summary>
        /// Picks the smaller of each of the three low colour bytes independently and forces alpha
        /// to 0xFF. Example: src 0x00102030 and dest 0x00201010 give 0xFF101010.
        /// </summary>
        private static uint Min(uint src, uint dest)
        {
            return ((src & 0xFF) < (dest & 0xFF) ? src : dest) & 0xFF
                | ((src & 0xFF00) < (dest & 0xFF00) ? src : dest) & 0xFF00
                | ((src & 0xFF0000) < (dest & 0xFF0000) ? src : dest) & 0xFF0000
                | 0xFF000000;
        }

        /// <summary>
        /// Mirror of Min, taking the larger of each colour byte; the same example gives 0xFF202030.
        /// </summary>
        private static uint Max(uint src, uint dest)
        {
            return ((src & 0xFF) > (dest & 0xFF) ? src : dest) & 0xFF
                | ((src & 0xFF00) > (dest & 0xFF00) ? src : dest) & 0xFF00
                | ((src & 0xFF0000) > (dest & 0xFF0000) ? src : dest) & 0xFF0000
                | 0xFF000000;
        }

        /// <summary>
        /// Writes the per-channel average of min and max into the output with alpha 0xFF; the three
        /// buffers are addressed with the min buffer's width as row length and its in-use area as
        /// bounds.
        /// </summary>
        private unsafe void Avg(Native.ExclusiveNativeBuffer aInMin, Native.ExclusiveNativeBuffer aInMax, Native.ExclusiveNativeBuffer aOutAvg)
        {
            IntPtr inPtrMin = aInMin.MemoryPtr;
            IntPtr inPtrMax = aInMax.MemoryPtr;
            IntPtr outPtr = aOutAvg.MemoryPtr;

            uint* avgLineStart = (uint*)outPtr;
            uint* minLineStart = (uint*)inPtrMin;
            uint* maxLineStart = (uint*)inPtrMax;

            System.Threading.Tasks.Parallel.For(0, aInMin.RowsInUse, (int y) =>
            {
                int yOffs = aInMin.Width * y;
                uint* ptrSrcMin = minLineStart + yOffs;
                uint* ptrSrcMax = maxLineStart + yOffs;
                uint* ptrDstAvg = avgLineStart + yOffs;
                for (int x = 0; x < aInMin.ColumnsInUse; x++)
                {
                    uint* ptrToSrcValueMin = ptrSrcMin + x;
                    uint* ptrToSrcValueMax = ptrSrcMax + x;
                    uint* ptrToDstValueAvg = ptrDstAvg + x;

                    uint valueFromSrcMin = *ptrToSrcValueMin;
                    // Each channel is masked before adding so the sum may spill one bit above its
                    // byte; the shift brings it back and the mask clears the spill. Example: 0x10
                    // and 0x21 give 0x31 >> 1 = 0x18.
                    uint valueFromSrcMax = *ptrToSrcValueMax;
                    *ptrToDstValueAvg =
                         (uint)((255 & (((255 & valueFromSrcMin) + (255 & valueFromSrcMax)) >> 1)) |
                                (65280 & (((65280 & valueFromSrcMin) + (65280 & valueFromSrcMax)) >> 1)) |
                                (16711680 & (((16711680 & valueFromSrcMin) + (16711680 & valueFromSrcMax)) >> 1)) |
                                4278190080);
                }
            });
        }
    }
}
