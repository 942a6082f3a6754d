/*
 * Compares the live BGRA image of one repeat with reference min, max and average buffers and
 * reports whether defect blobs remain. Signed_FineInspection drives the chain: optional
 * subsampling, text- or texture-zone registration and blurring into the shared live copy in
 * tsMemory, a split into signed gray and colour planes, live min/max bands widened by tolerances
 * and by erosion/dilation, a two-way band comparison into one defect mask, zone defect
 * suppression, morphology, masking by the primary byte buffer, blob filtering and per-lane defect
 * indexing. EdgeTolerantMode selects the gray-plus-green (GrG) path instead of gray-plus-RGB
 * (GrRGB) at every stage. The working buffers are tsMemory singletons, so each call overwrites
 * what the previous one left there.
 */
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace TubeAlgorithms
{
	/// <summary>
	/// Holds settings and services looked up from the service registry when an instance is created.
	/// The static helpers need none of this state, while the detection and min/max builders read
	/// m_RegistrationSettings, mAveragingSettings and m_InspectionService.
	/// </summary>
	public class nqFineInspection
	{
		/// <summary>
		/// Resolved from the registry on every read rather than cached; the as-cast gives null when
		/// the registered object does not implement the interface.
		/// </summary>
		private static IBarcodeZoneSettings BarcodeZoneSettings => ServiceExtensions.Settings[SettingsType.BarcodeSetting] as IBarcodeZoneSettings;

		/// <summary>
		/// Same lookup pattern as BarcodeZoneSettings, applied to the number recognition zone
		/// entry.
		/// </summary>
		private static INumberRecognitionZoneSettings NumberRecognitionZoneSettings => ServiceExtensions.Settings[SettingsType.NumberRecognitionZoneSetting] as INumberRecognitionZoneSettings;		

		/// <summary>
		/// Read once at construction, unlike the static properties above, so a later replacement of
		/// the registered object is not seen by this instance.
		/// </summary>
		private readonly Brilato.Core.ZoneProcessingSettings ZoneProcessingSettings = ServiceExtensions.Settings[SettingsType.ZoneProcessingSetting] as Brilato.Core.ZoneProcessingSettings;
		private readonly Brilato.Core.AutoMatrixDetectionSettings AutoMatrixDetectionSettings = ServiceExtensions.Settings[SettingsType.BrilatoMatrixDetectionSetting] as Brilato.Core.AutoMatrixDetectionSettings;

		/// <summary>
		/// One compressor instance serves every ColorToByteCompression call on this object;
		/// MirrorX, MirrorY, TargetImageSize and Roi are reassigned on each call, so those four
		/// never carry values over from an earlier call.
		/// </summary>
		private Brilato.Core.ImageProcessing.ColorChannelCompressToByte primaryInspectionZoneCompressor = new Brilato.Core.ImageProcessing.ColorChannelCompressToByte() { Compressor = new Brilato.Core.ImageProcessing.BlueChannelCompressor() };

		private readonly AuxiliaryFunctions.PerformanceTracer tracerFine = new AuxiliaryFunctions.PerformanceTracer("FineInspect", false);
		/// <summary>
		/// Restarted just before defect detection, so its span covers comparison, morphology, blob
		/// filtering and defect indexing.
		/// </summary>
		private readonly AuxiliaryFunctions.PerformanceTracer tracerBlobTotal = new AuxiliaryFunctions.PerformanceTracer("BlobTotal", false);
		/// <summary>
		/// When Active is true the global live min/max builder is skipped; the bands then come only
		/// from active text or texture zone builders, or stay as they were left in tsMemory.
		/// </summary>
		private readonly Brilato.Core.AveragingSettings mAveragingSettings = (ServiceExtensions.Services [JalbeNix.ServiceRegistry.ServiceType.Settings] as JalbeNix.ServiceRegistry.ISettingsService) [JalbeNix.ServiceRegistry.SettingsType.DefectAveraging] as Brilato.Core.AveragingSettings;
		/// <summary>
		/// Supplies the current erosion/dilation radii for the global min/max builder and the
		/// ResultMask that stands in for a circular result mask during detection.
		/// </summary>
		private Brilato.Core.IInspectionServiceExclNB m_InspectionService = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Inspection] as Brilato.Core.IInspectionServiceExclNB;

		/// <summary>
		/// With both DisableXSynchronisation and DisableYSynchronisation true, the shrink/open
		/// morphology on the defect mask and every erosion/dilation of the min/max bands are
		/// switched off; if either flag is false they run.
		/// </summary>
		private Brilato.Core.SystemSettings.RegistrationSettings m_RegistrationSettings = ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.EnableRegistration] as Brilato.Core.SystemSettings.RegistrationSettings;

		Brilato.Core.InspectionSettings m_inspectionSettings = ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as Brilato.Core.InspectionSettings;


		/// <summary>
		/// Indexed by a radius that is equal in X and Y and below 3. Zero radii return before the
		/// lookup, so in practice radius 1 selects connectivity 8 and radius 2 selects 24 for the
		/// native kernels.
		/// </summary>
		private static int[] connectivity = new int[] { 4, 8, 24 };

		/// <summary>
		/// Runs once before the first use of the class and sets NumberOfFeeds of the native
		/// algorithm class to 1.
		/// </summary>
		static nqFineInspection()
		{
			TubeSpeedAlgorithms.nqAlgorithms.NumberOfFeeds = 1;
		}

		/// <summary>
		/// Expand aInBuffer aTimes-times into aOutBuffer (can be identical to aInBuffer)
		/// </summary>
		/// <param name="aInBuffer">Input</param>
		/// <param name="aOutBuffer">Array of output parameters which can be identical with the input container</param>
		/// <param name="aTmpLoopBuffer">Array of temporary output parameters to be used as loop buffer when aTimes is unequal to one</param>
		/// <param name="aTimes">How often shall the expansion be applied </param>
		/// <remarks>This method uses TubeSpeedAlgorithms.nqAlgorithms.fastExpandNof8</remarks>
		public static void FastExpandLoop(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer, Native.ExclusiveNativeBuffer aTmpLoopBuffer, int aTimes)
		{
			// Zero or negative counts are rejected up front, since the alternating passes below
			// assume at least one pass.
			if (aTimes < 1)
			{
				throw new ArgumentOutOfRangeException("aTimes", "Parameter aTimes must have a value of 1 or bigger");
			}
			// A single pass goes straight from input to output and leaves aTmpLoopBuffer
			// untouched.
			if (aTimes == 1)
			{	
				TubeSpeedAlgorithms.nqAlgorithms.fastExpandNof8(aInBuffer, aOutBuffer, null, 1, 1);
				return;
			}
			// The parity of aTimes picks the first target so that passes alternate between the two
			// buffers and the last one always lands in aOutBuffer. For aTimes = 2: in to tmp, then
			// tmp to out. For aTimes = 3: in to out, out to tmp, tmp to out.
			bool flag = aTimes % 2 == 0;

			if (flag)
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastExpandNof8(aInBuffer, aTmpLoopBuffer, null, 1, 1);
			}
			else
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastExpandNof8(aInBuffer, aOutBuffer, null, 1, 1);
			}
			// After every pass the flag is inverted; false means the latest result sits in
			// aTmpLoopBuffer, true means it sits in aOutBuffer.
			flag = !flag;

			// Passes 2 to aTimes read whichever buffer holds the latest result and write the
			// other, so aOutBuffer is read and overwritten in turn; when aOutBuffer is the same
			// object as aInBuffer, the original input is gone after the first pass that writes it.
			for (int i = 2; i <= aTimes; i++)
			{
				if (!flag)
				{
					TubeSpeedAlgorithms.nqAlgorithms.fastExpandNof8(aTmpLoopBuffer, aOutBuffer, null, 1, 1);
				}
				else
				{
					TubeSpeedAlgorithms.nqAlgorithms.fastExpandNof8(aOutBuffer, aTmpLoopBuffer, null, 1, 1);
				}
				flag = !flag;
			}
		}

		/// <summary>
		/// Debug helper that writes a buffer to a fixed folder as PNG, or as BMP when isBmp is set;
		/// the file extension is the lower-cased ImageFormat name.
		/// </summary>
		private static void SaveBuffer(Native.ExclusiveNativeBuffer buffer, string filename, bool asGrayscale = false, bool fullHeight = false, bool isBmp = false)
		{
			var format = isBmp ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png;

			// RowsInUse is remembered so fullHeight can widen the export to the whole buffer
			// height, and the caller's in-use row count is put back once the image is saved.
			var inUse = buffer.RowsInUse;
			string path = System.IO.Path.Combine(@"D:\temp", filename + "." + format.ToString().ToLower());
			if (fullHeight) buffer.RowsInUse = buffer.Height;
			// asGrayscale chooses AsGrayscaleToBitmap instead of ToBitmap; both are called with
			// false.
			if (asGrayscale) buffer.AsGrayscaleToBitmap(false).Save(path, format); 
			else buffer.ToBitmap(false).Save(path, format);
			buffer.RowsInUse = inUse;
		}

		/// <summary>
		/// Compresses the in-use area of sourceBuffer into targetBuffer with the shared
		/// blue-channel compressor and reports whether the compressor counted any compressed
		/// pixels.
		/// </summary>
		[Obsolete("Moved to SingleMatrixComponent.AnalyzeImage")]		
		public bool ColorToByteCompression(Native.ExclusiveNativeBuffer sourceBuffer, Native.ExclusiveNativeBuffer targetBuffer,
			int columnsInUse, int rowsInUse, bool applyRotation = false)
		{
			if (sourceBuffer == null)
				throw new ArgumentNullException(nameof(sourceBuffer));
			if (targetBuffer == null)
				throw new ArgumentNullException(nameof(targetBuffer));

			var compressor = this.primaryInspectionZoneCompressor;
			// The target's in-use size is set to the requested area before the compressor writes
			// into its memory.
			targetBuffer.RowsInUse = rowsInUse;
			targetBuffer.ColumnsInUse = columnsInUse;

			// Mirroring both axes at once amounts to a 180-degree rotation, which is what
			// applyRotation requests; false leaves both mirrors off.
			compressor.MirrorX = applyRotation;
			compressor.MirrorY = applyRotation;
			// The target size takes the full source width but only rowsInUse rows, while the Roi
			// limits work to columnsInUse columns; e.g. a 2048-wide source with columnsInUse 1500
			// and 400 rows gives a 2048 by 400 target size and a 1500 by 400 Roi.
			compressor.TargetImageSize = new Size(sourceBuffer.Width, rowsInUse);
			compressor.Roi = new Rectangle(0, 0, columnsInUse, rowsInUse);
			compressor.Execute(sourceBuffer.MemoryPtr, targetBuffer.MemoryPtr,
				sourceBuffer.Width, columnsInUse, rowsInUse);

			// False when the compressor reports no compressed pixel for this call.
			return compressor.CompressedPixelCount > 0;
		}

		/// <summary>
		/// Hands both raw buffers to the BooleanOr task, passing the source's in-use column count
		/// for both width arguments and the source's in-use rows times four as the last argument.
		/// </summary>
		[Obsolete("Moved to SingleMatrixComponent.AnalyzeImage")]
		public static void ProcessBooleanOr(Native.ExclusiveNativeBuffer sourceBuffer, Native.ExclusiveNativeBuffer targetBuffer, Brilato.Core.ImageProcessing.BooleanOr task)
		{
			if (sourceBuffer == null)
				throw new ArgumentNullException(nameof(sourceBuffer));
			if (targetBuffer == null)
				throw new ArgumentNullException(nameof(targetBuffer));
			if (task == null)
				throw new ArgumentNullException(nameof(task));

			task.Execute(sourceBuffer.MemoryPtr, targetBuffer.MemoryPtr,
				sourceBuffer.ColumnsInUse, sourceBuffer.ColumnsInUse, sourceBuffer.RowsInUse * 4);
		}

		/// <param name="imagesTop">An array containing some info for correct marking of defects.</param>
		/// <param name="aCompareMinMaxLiveToRef">Use the Min/Max buffer from the live image for comparison</param>
		/// <param name="aCompareMinMaxRefToLive">Use the Min/Max buffer from the reference for comparison</param>
		/// <returns>true if errors (=defects) are found in the image</returns>
		[Obsolete("Moved to SingleMatrixComponent.AnalyzeImage")]
		public bool Signed_FineInspection(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings,
			int[,] lanesLeft, int[] imagesTop, JalbeNix.AuxiliaryInspection.InspectionZonesInfo zoneInfo,
			Native.ExclusiveNativeBuffer primaryByteBuffer, Native.ExclusiveNativeBuffer iFeatureMapByte, Native.ExclusiveNativeBuffer iFeatureMapDWord,
			Native.ExclusiveNativeBufferGrRGBTuple iMinRef, Native.ExclusiveNativeBufferGrRGBTuple iMaxRef, Native.ExclusiveNativeBufferGrRGBTuple iAvgRef,
			Native.ExclusiveNativeSnapshotBuffer aBuffer, Native.ExclusiveNativeBuffer resultMask, int aRegX,
			TubeSpeedAlgorithms.nqBlobFilter aBlobFilters,
			bool aCombinedAnalyze, bool aCompareMinMaxLiveToRef, bool aCompareMinMaxRefToLive, int[,] aInspectionResults,
			TimeProfileCreateMinMax aTimeProfileMinMax, TimeProfileDefectDetect aTimeProfileDefectDetect, bool fastAutoWaste)
		{
			// All four settings come from the per-repeat settings object rather than from the
			// instance fields, so each repeat can carry its own inspection, light, colour and
			// defect parameters.
			var inspectionSettings = (repeatSettings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as TubeContracts.Configuration.IInspectionSettings);
			var lightInspectionSettings = (repeatSettings[JalbeNix.ServiceRegistry.SettingsType.LightInspectionSettings] as TubeContracts.Configuration.ILightInspectionSetting);
			var colorInspectionSettings = (repeatSettings[JalbeNix.ServiceRegistry.SettingsType.ColorInspectionSettings] as TubeContracts.Configuration.IColorInspectionSetting);
			var hRDefectInspectionSetting = (repeatSettings[JalbeNix.ServiceRegistry.SettingsType.DefectSetting] as TubeContracts.Configuration.IHRDefectInspectionSetting);

			// A buffer with zero in-use columns counts as not initialized; the nested checks only
			// choose the more specific exception for the null cases.
			if (resultMask == null || aBuffer == null || aBuffer.ColumnsInUse == 0)
			{
				if (resultMask == null)
				{
					throw new ArgumentNullException("resultMask");
				}
				if (aBuffer == null)
				{
					throw new ArgumentNullException("aBuffer");
				}

				throw new ArgumentException("Input buffer not initialized correctly!");
			}

			this.tracerFine.Restart(false);

			// Every preprocessing branch below ends by writing into this shared live-image copy,
			// which the channel split then reads.
			Native.ExclusiveNativeBuffer liveImageCopy = Brilato.Core.tsMemory.Instance.mCurrentLiveImageCopy;

			// Without subsampling the caller's snapshot is preprocessed directly.
			var bufferForPreprocessing = aBuffer;

			if (inspectionSettings.SubsamplingIsEnabled)
			{
				aBuffer.ColumnsInUse = aBuffer.ColumnsInUse;
				aBuffer.RowsInUse = aBuffer.RowsInUse;

				var liveImageDownsampled = Brilato.Core.tsMemory.Instance.mCurrentLiveImageDownsampled;
				// Copies aBuffer into the shared downsampled live image using the horizontal and
				// vertical subsampling factors, then wraps that image in a full-height snapshot
				// with the same in-use size, so every later blur and copy works at the reduced
				// resolution.
				Native.ExclusiveNativeBuffer.CloneData(aBuffer, liveImageDownsampled, inspectionSettings.SubsamplingHorizontal, inspectionSettings.SubsamplingVertical);
				bufferForPreprocessing = liveImageDownsampled.CreateSnapShot(0, liveImageDownsampled.Height);
				bufferForPreprocessing.ColumnsInUse = liveImageDownsampled.ColumnsInUse = Brilato.Core.tsMemory.Instance.mCurrentLiveImageDownsampled.ColumnsInUse;
				bufferForPreprocessing.RowsInUse = liveImageDownsampled.RowsInUse = Brilato.Core.tsMemory.Instance.mCurrentLiveImageDownsampled.RowsInUse;
			}
			// Edge-tolerant mode uses the blur without feature map and the gray-plus-green channel
			// set; otherwise the blur also reads iFeatureMapDWord and gray, red, green and blue
			// are all used.
			bool edgeTolerantMode = inspectionSettings.EdgeTolerantMode;

			var textInspectionControl = Brilato.Core.TextInspection.TextInspectionControl.Instance;
			var textureInspectionControl = Brilato.Core.TextureInspection.TextureInspectionControl.Instance;

			// Exactly one preprocessing branch runs: text zones take precedence over texture
			// zones, which take precedence over plain blurring or copying.
			if (textInspectionControl.IsActive)
			{
				bool applyBlurring = textInspectionControl.ApplyBlurring; 
				bool blurFirst = textInspectionControl.BlurFirst;
				// Blur-then-register runs only when global blurring, BlurFirst and ApplyBlurring
				// are all set; any other combination takes the register-then-blur branch.
				if (inspectionSettings.EnableBlurring & blurFirst && applyBlurring)
				{
					Native.ExclusiveNativeBuffer texZoneImageBlurred = textInspectionControl.LiveImageClone;

					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StartMeasure();
					if (edgeTolerantMode)
					{
						// Blur calls receive aRegX times four, whereas CloneData and CopyRectangle
						// receive aRegX itself.
						TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshot(bufferForPreprocessing, texZoneImageBlurred, aRegX * 4);
					}
					else
					{
						TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshotWithAndMap(iFeatureMapDWord, bufferForPreprocessing, texZoneImageBlurred, aRegX * 4);
					}
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StopMeasure();

					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeRegistrationTextZones.StartMeasure();
					// The whole blurred image is copied to the live copy first, so areas outside
					// text zones hold blurred pixels, and then each zone applies its registration
					// offsets from the blurred clone into the live copy.
					Native.ExclusiveNativeBuffer.CloneDataBlock2Memory(texZoneImageBlurred, liveImageCopy);
					foreach (var zone in textInspectionControl.GetZones())
					{
						// When subsampling is on, offsets are searched on the full-resolution
						// aBuffer, so the register offset is scaled by the horizontal factor; e.g.
						// aRegX 12 with factor 2 searches at x = 24 and applies a shift of -24.
						zone.FeatureDetection.FindGridsRegistrationOffsets(inspectionSettings.SubsamplingIsEnabled ? aBuffer : bufferForPreprocessing, new Point(aRegX * inspectionSettings.SubsamplingHorizontal, 0));
						zone.FeatureDetection.ApplyRegistrationOffsetsToImage(texZoneImageBlurred, liveImageCopy, -aRegX * inspectionSettings.SubsamplingHorizontal, 0);
					}
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeRegistrationTextZones.StopMeasure();
				}
				else // not inspectionSettings.EnableBlurring & blurFirst | not applyBlurring
				{
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeRegistrationTextZones.StartMeasure();
					// The zone clone is wrapped in a snapshot with the clone's in-use size so the
					// blur below can read it as a snapshot buffer.
					Native.ExclusiveNativeBuffer texZoneImage = textInspectionControl.LiveImageClone;
					Native.ExclusiveNativeSnapshotBuffer texZoneProcessingBuffer = texZoneImage.CreateSnapShot(0, texZoneImage.Height);
					texZoneProcessingBuffer.ColumnsInUse = texZoneImage.ColumnsInUse;
					texZoneProcessingBuffer.RowsInUse = texZoneImage.RowsInUse;

					// The unregistered image is copied into the clone first so pixels outside text
					// zones are present; the zone loop then applies each zone's offsets from
					// bufferForPreprocessing into the clone.
					Native.ExclusiveNativeBuffer.CloneDataBlock2Memory(bufferForPreprocessing, texZoneImage);
					foreach (var zone in textInspectionControl.GetZones())
					{
						zone.FeatureDetection.FindGridsRegistrationOffsets(inspectionSettings.SubsamplingIsEnabled ? aBuffer : bufferForPreprocessing, new Point(aRegX * inspectionSettings.SubsamplingHorizontal, 0));
						zone.FeatureDetection.ApplyRegistrationOffsetsToImage(bufferForPreprocessing, texZoneImage, -aRegX * inspectionSettings.SubsamplingHorizontal, 0);
					}
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeRegistrationTextZones.StopMeasure();

					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StartMeasure();
					// The registered clone is blurred into the live copy; in this branch blurring
					// depends only on the global EnableBlurring.
					if (inspectionSettings.EnableBlurring)
					{
						if (edgeTolerantMode)
						{
							TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshot(texZoneProcessingBuffer, liveImageCopy, aRegX * 4);
						}
						else
						{
							TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshotWithAndMap(iFeatureMapDWord, texZoneProcessingBuffer, liveImageCopy, aRegX * 4);
						}

						// With ApplyBlurring off, each text zone rectangle is copied back
						// unblurred over the blurred result, so only the surroundings of the zones
						// end up blurred.
						if (!applyBlurring)
						{
							foreach (var zone in textInspectionControl.GetZones())
							{
								Native.ExclusiveNativeBuffer.CopyRectangle(texZoneProcessingBuffer, liveImageCopy, zone.FeatureDetection.TextZoneDownsampled, aRegX);
							}
						}
					}
					else
					{
						// Without blurring the registered clone is copied to the live copy as it
						// is.
						Native.ExclusiveNativeBuffer.CloneData(texZoneProcessingBuffer, liveImageCopy, aRegX);
					}
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StopMeasure();
				}
			}
			else if (textureInspectionControl.IsActive)
			{
				// Texture zones work on the texture control's clone: blur or copy first, then
				// per-zone illumination correction and segmentation, then registration into the
				// live copy.
				Native.ExclusiveNativeBuffer texZoneImageBlurred = textureInspectionControl.LiveImageClone;
				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StartMeasure();
				if (inspectionSettings.EnableBlurring)
				{
					if (edgeTolerantMode)
					{
						TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshot(bufferForPreprocessing, texZoneImageBlurred, aRegX * 4);
					}
					else
					{
						TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshotWithAndMap(iFeatureMapDWord, bufferForPreprocessing, texZoneImageBlurred, aRegX * 4);
					}
				}
				else
				{
					Native.ExclusiveNativeBuffer.CloneData(bufferForPreprocessing, texZoneImageBlurred, aRegX);
				}
				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StopMeasure();

				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeRegistrationTextZones.StartMeasure();

				var zones = textureInspectionControl.GetZones();
				foreach (var zone in zones)
				{
					// Each zone receives the clone's raw memory, stride, size and bytes per pixel;
					// this happens before the clone is copied into the live copy.
					zone.TextureInspection.CorrectIlluminationAndSegmentLive(texZoneImageBlurred.MemoryPtr, texZoneImageBlurred.Stride, texZoneImageBlurred.Width, texZoneImageBlurred.Height, texZoneImageBlurred.BytesPerPixel);
				}

				Native.ExclusiveNativeBuffer.CloneDataBlock2Memory(texZoneImageBlurred, liveImageCopy);
				// With ApplyRegistrationAfterPreprocessing, offsets are found on each zone's own
				// preprocessed live image at origin (0,0) and applied without shift; otherwise
				// they are found on the raw image (full resolution when subsampling) with the
				// scaled register offset, as in the text path.
				if (textureInspectionControl.Settings.ApplyRegistrationAfterPreprocessing)
				{
					foreach (Brilato.Core.TextureInspection.TextureInspectionZone zone in zones)
					{
						zone.TextureInspection.FindGridsRegistrationOffsets(zone.TextureInspection.TextureZoneImageLivePreprocessed, new Point(0, 0));
						zone.TextureInspection.ApplyRegistrationOffsetsToImage(texZoneImageBlurred, liveImageCopy, 0, 0);
					}
				}
				else
				{
					foreach (var zone in zones)
					{
						zone.TextureInspection.FindGridsRegistrationOffsets(inspectionSettings.SubsamplingIsEnabled ? aBuffer : bufferForPreprocessing, new Point(aRegX * inspectionSettings.SubsamplingHorizontal, 0));
						zone.TextureInspection.ApplyRegistrationOffsetsToImage(texZoneImageBlurred, liveImageCopy, -aRegX * inspectionSettings.SubsamplingHorizontal, 0);
					}
				}

				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeRegistrationTextZones.StopMeasure();
			}
			else if (inspectionSettings.EnableBlurring)
			{
				if (edgeTolerantMode)
				{
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StartMeasure();
					TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshot(bufferForPreprocessing, liveImageCopy, aRegX * 4);
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StopMeasure();
				}
				else
				{
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StartMeasure();
					TubeSpeedAlgorithms.nqAlgorithms.fastBlur3x3BGRASnapshotWithAndMap(iFeatureMapDWord, bufferForPreprocessing, liveImageCopy, aRegX * 4);
					if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeBlur.StopMeasure();
				}
			}
			else
			{
				Native.ExclusiveNativeBuffer.CloneData(bufferForPreprocessing, liveImageCopy, aRegX);
			}
			// Splits the preprocessed live copy into the signed live average planes in tsMemory,
			// weighting red, green and blue by the configured factors for the gray plane;
			// edge-tolerant mode uses the GrG split, otherwise the GrBGR split.
			if (edgeTolerantMode)
			{
				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeSplit.StartMeasure();
				TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrGSignedByte(liveImageCopy, Brilato.Core.tsMemory.Instance.mAvgLiveGrRGB, inspectionSettings.RGB_to_Grayscale_WeightForRedChannel, inspectionSettings.RGB_to_Grayscale_WeightForGreenChannel, inspectionSettings.RGB_to_Grayscale_WeightForBlueChannel);
				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeSplit.StopMeasure();
			}
			else
			{
				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeSplit.StartMeasure();
				TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrBGRSignedByte(liveImageCopy, Brilato.Core.tsMemory.Instance.mAvgLiveGrRGB, inspectionSettings.RGB_to_Grayscale_WeightForRedChannel, inspectionSettings.RGB_to_Grayscale_WeightForGreenChannel, inspectionSettings.RGB_to_Grayscale_WeightForBlueChannel);
				if (aTimeProfileMinMax != null) aTimeProfileMinMax.TimeSplit.StopMeasure();
			}
			// The global live min/max bands use the inspection service's current erosion/dilation
			// radii; with averaging active this step does not run.
			if (!this.mAveragingSettings.Active)
			{
				var erosionDilationSettings = this.m_InspectionService.CurrentErosionDilationSettings;

				// The GrG builder receives only the red and green light and colour tolerances, the
				// GrRGB builder all four of each.
				if (edgeTolerantMode)
				{
					ProfiledGrGCreateMinMaxSigned(repeatSettings, aTimeProfileMinMax, liveImageCopy,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp,
						erosionDilationSettings.LiveImageErosionRadiusX, erosionDilationSettings.LiveImageErosionRadiusY,
						erosionDilationSettings.LiveImageDilationRadiusX, erosionDilationSettings.LiveImageDilationRadiusY,
						lightInspectionSettings.LightToleranceRed, lightInspectionSettings.LightToleranceGreen,
						colorInspectionSettings.ColorToleranceRed, colorInspectionSettings.ColorToleranceGreen);
				}
				else
				{
					ProfiledGrRGBCreateMinMaxSigned(repeatSettings, aTimeProfileMinMax, liveImageCopy,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp,
						erosionDilationSettings.LiveImageErosionRadiusX, erosionDilationSettings.LiveImageErosionRadiusY,
						erosionDilationSettings.LiveImageDilationRadiusX, erosionDilationSettings.LiveImageDilationRadiusY,
						lightInspectionSettings.LightToleranceGray, lightInspectionSettings.LightToleranceRed,
						lightInspectionSettings.LightToleranceGreen, lightInspectionSettings.LightToleranceBlue,
						colorInspectionSettings.ColorToleranceGray, colorInspectionSettings.ColorToleranceRed,
						colorInspectionSettings.ColorToleranceGreen, colorInspectionSettings.ColorToleranceBlue);
				}
			}
			// Zone builders run after the global one and write into the same tsMemory min/max and
			// temp buffers; with registration enabled they rewrite the outputs zone by zone, and
			// with both synchronisations disabled their split writes the whole outputs directly.
			if (textInspectionControl.IsActive)
			{
				if (edgeTolerantMode)
				{
					ProfiledGrGCreateMinMaxSigned(repeatSettings, aTimeProfileMinMax, liveImageCopy,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp,
						textInspectionControl.Settings.LightTolerances.Red, textInspectionControl.Settings.LightTolerances.Green,
						textInspectionControl.Settings.ColorTolerances.Red, textInspectionControl.Settings.ColorTolerances.Green);
				}
				else
				{
					ProfiledGrRGBCreateMinMaxSigned(repeatSettings, aTimeProfileMinMax, liveImageCopy,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp,
						textInspectionControl.Settings.LightTolerances.Gray, textInspectionControl.Settings.LightTolerances.Red,
						textInspectionControl.Settings.LightTolerances.Green, textInspectionControl.Settings.LightTolerances.Blue,
						textInspectionControl.Settings.ColorTolerances.Gray, textInspectionControl.Settings.ColorTolerances.Red,
						textInspectionControl.Settings.ColorTolerances.Green, textInspectionControl.Settings.ColorTolerances.Blue);
				}
			}
			if (textureInspectionControl.IsActive)
			{
				if (edgeTolerantMode)
				{
					// Passing the texture control as the extra argument selects the generic
					// overload, which takes its radii from the texture settings.
					ProfiledGrGCreateMinMaxSigned(repeatSettings, textureInspectionControl, aTimeProfileMinMax, liveImageCopy,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp,
						textureInspectionControl.Settings.LightTolerances.Red, textureInspectionControl.Settings.LightTolerances.Green,
						textureInspectionControl.Settings.ColorTolerances.Red, textureInspectionControl.Settings.ColorTolerances.Green);
				}
				else
				{
					ProfiledGrRGBCreateMinMaxSigned(repeatSettings, textureInspectionControl, aTimeProfileMinMax,  liveImageCopy,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
						Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp,
						textureInspectionControl.Settings.LightTolerances.Gray, textureInspectionControl.Settings.LightTolerances.Red,
						textureInspectionControl.Settings.LightTolerances.Green, textureInspectionControl.Settings.LightTolerances.Blue,
						textureInspectionControl.Settings.ColorTolerances.Gray, textureInspectionControl.Settings.ColorTolerances.Red,
						textureInspectionControl.Settings.ColorTolerances.Green, textureInspectionControl.Settings.ColorTolerances.Blue);
				}
			}

			this.tracerBlobTotal.Restart(false);

			int aInspectionResult = 0;

			// which result-mask we need
			Native.ExclusiveNativeBuffer defectResultMask = resultMask;

			// A circular result mask is not written directly: detection runs on the service's
			// ResultMask set to the same in-use size, and the outcome is copied back afterwards.
			if (resultMask.IsCircular)
			{
				defectResultMask = m_InspectionService.ResultMask;
				defectResultMask.ColumnsInUse = resultMask.ColumnsInUse;
				defectResultMask.RowsInUse = resultMask.RowsInUse;
			}

			// Both detectors receive the R planes of the min/max temp buffers and mBufferTmp1 as
			// morphology scratch, so those temp contents are overwritten once the min/max step is
			// done with them.
			if (edgeTolerantMode)
			{
				aInspectionResult = ProfiledDefectDetectGrGSigned(aTimeProfileDefectDetect,
				lanesLeft, imagesTop,
				iAvgRef,
				iMinRef, iMaxRef,
				Brilato.Core.tsMemory.Instance.mAvgLiveGrRGB,
				Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
				aCompareMinMaxRefToLive, aCompareMinMaxLiveToRef,
				aCombinedAnalyze,
				zoneInfo,
				primaryByteBuffer,
				iFeatureMapByte,
				Brilato.Core.tsMemory.Instance.mDefect,
				hRDefectInspectionSetting.SnowNeighbourhood, hRDefectInspectionSetting.SnowLoops,
				hRDefectInspectionSetting.OpenNeighbourhood, hRDefectInspectionSetting.OpenLoops,
				aBlobFilters,
				Brilato.Core.tsMemory.Instance.mDefectPrepared, defectResultMask, ref aInspectionResults,
				Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp.R, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp.R,
				Brilato.Core.tsMemory.Instance.mBufferTmp1,
				fastAutoWaste);
				
			} else
			{
				// Same arguments as the GrG call; only the comparison stage inside differs.
				aInspectionResult = ProfiledDefectDetectGrRGBSigned(aTimeProfileDefectDetect,
				lanesLeft, imagesTop,
				iAvgRef,
				iMinRef, iMaxRef,
				Brilato.Core.tsMemory.Instance.mAvgLiveGrRGB,
				Brilato.Core.tsMemory.Instance.mMinLiveGrRGB, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGB,
				aCompareMinMaxRefToLive, aCompareMinMaxLiveToRef,
				aCombinedAnalyze,
				zoneInfo,
				primaryByteBuffer,
				iFeatureMapByte,
				Brilato.Core.tsMemory.Instance.mDefect,
				hRDefectInspectionSetting.SnowNeighbourhood, hRDefectInspectionSetting.SnowLoops,
				hRDefectInspectionSetting.OpenNeighbourhood, hRDefectInspectionSetting.OpenLoops,
				aBlobFilters,
				Brilato.Core.tsMemory.Instance.mDefectPrepared, defectResultMask, ref aInspectionResults,
				Brilato.Core.tsMemory.Instance.mMinLiveGrRGBTmp.R, Brilato.Core.tsMemory.Instance.mMaxLiveGrRGBTmp.R,
				Brilato.Core.tsMemory.Instance.mBufferTmp1,
				fastAutoWaste);
				
			}

			if (resultMask.IsCircular)
			{
				// Copies the detection result from the service mask back into the caller's mask.
				Native.ExclusiveNativeBuffer.CloneDataBlock2Memory(defectResultMask, resultMask);
			}
			// True only for a positive blob volume; 0 comes back when no comparison could run,
			// when no pixel survives the primary mask, or when blob filtering is disabled.
			return aInspectionResult > 0;
		}

		/// <summary>
		/// Per-channel comparison for RGB tuples. With both flags the live band is checked against
		/// the reference average and the reference band against the live average, the second
		/// through the Or kernels; with only RefToLive the reference band is checked against the
		/// live average; with neither flag aOutDefectRGB is left untouched.
		/// </summary>
		private static unsafe void RGBCompareSignedChannelsMultichannelOutput(
			bool aCompareMinMaxRefToLive, bool aCompareMinMaxLiveToRef,
			Native.ExclusiveNativeBufferRGBTuple aInAvgRef, Native.ExclusiveNativeBufferRGBTuple aInMinRef,
			Native.ExclusiveNativeBufferRGBTuple aInMaxRef, Native.ExclusiveNativeBufferRGBTuple aInAvgLive,
			Native.ExclusiveNativeBufferRGBTuple aInMinLive, Native.ExclusiveNativeBufferRGBTuple aInMaxLive,
			Native.ExclusiveNativeBufferRGBTuple aOutDefectRGB)
		{
			if (aCompareMinMaxLiveToRef)
			{
				RGBCompareImageSignedByteMultichannelOutput(aInMinLive, aInMaxLive, aInAvgRef, aOutDefectRGB);

				if (aCompareMinMaxRefToLive)
				{
					RGBCompareImageSignedByteMultichannelOutputOr(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectRGB);
				}
			}
			if (aCompareMinMaxRefToLive && !aCompareMinMaxLiveToRef)
			{
				RGBCompareImageSignedByteMultichannelOutput(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectRGB);
			}
		}

		/// <summary>
		/// Each of R, G and B is compared on its own plane and written to the matching result plane
		/// with the plain kernel.
		/// </summary>
		private static void RGBCompareImageSignedByteMultichannelOutput(Native.ExclusiveNativeBufferRGBTuple aMin, Native.ExclusiveNativeBufferRGBTuple aMax, Native.ExclusiveNativeBufferRGBTuple aAvg, Native.ExclusiveNativeBufferRGBTuple aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.R, aMin.R, aMax.R, aResult.R);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.G, aMin.G, aMax.G, aResult.G);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.B, aMin.B, aMax.B, aResult.B);
		}

		/// <summary>
		/// Same per-channel comparison through the Or kernels, used when the result planes already
		/// hold a first comparison that must be kept.
		/// </summary>
		public static unsafe void RGBCompareImageSignedByteMultichannelOutputOr(Native.ExclusiveNativeBufferRGBTuple aMin, Native.ExclusiveNativeBufferRGBTuple aMax, Native.ExclusiveNativeBufferRGBTuple aAvg, Native.ExclusiveNativeBufferRGBTuple aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.R, aMin.R, aMax.R, aResult.R);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult.G);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.B, aMin.B, aMax.B, aResult.B);
		}


		/// <summary>
		/// Like the multichannel variant, but all three channels meet in one defect buffer: red
		/// uses the plain kernel and green and blue the Or kernels, so a pixel flagged in any
		/// channel stays flagged.
		/// </summary>
		private static unsafe void RGBCompareSignedChannelsSinglechannelOutput(
			bool aCompareMinMaxRefToLive, bool aCompareMinMaxLiveToRef,
			Native.ExclusiveNativeBufferRGBTuple aInAvgRef, Native.ExclusiveNativeBufferRGBTuple aInMinRef,
			Native.ExclusiveNativeBufferRGBTuple aInMaxRef, Native.ExclusiveNativeBufferRGBTuple aInAvgLive,
			Native.ExclusiveNativeBufferRGBTuple aInMinLive, Native.ExclusiveNativeBufferRGBTuple aInMaxLive,
			Native.ExclusiveNativeBuffer aOutDefectRGB)
		{
			if (aCompareMinMaxLiveToRef)
			{
				RGBCompareImageSignedByteSinglechannelOutput(aInMinLive, aInMaxLive, aInAvgRef, aOutDefectRGB);

				if (aCompareMinMaxRefToLive)
				{
					RGBCompareImageSignedByteSinglechannelOutputOr(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectRGB);
				}
			}
			if (aCompareMinMaxRefToLive && !aCompareMinMaxLiveToRef)
			{
				RGBCompareImageSignedByteSinglechannelOutput(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectRGB);
			}
		}

		static unsafe void RGBCompareImageSignedByteSinglechannelOutput_parallel_not_working(Native.ExclusiveNativeBufferRGBTuple aMin, Native.ExclusiveNativeBufferRGBTuple aMax, Native.ExclusiveNativeBufferRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			Parallel.Invoke(
				() => {
					TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.R, aMin.R, aMax.R, aResult);
				},
				() => {
					TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult);
				},
				() => {
					TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.B, aMin.B, aMax.B, aResult);
				});
		}

		private static unsafe void RGBCompareImageSignedByteSinglechannelOutput(Native.ExclusiveNativeBufferRGBTuple aMin, Native.ExclusiveNativeBufferRGBTuple aMax, Native.ExclusiveNativeBufferRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.R, aMin.R, aMax.R, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.B, aMin.B, aMax.B, aResult);
		}

		static unsafe void RGBCompareImageSignedByteSinglechannelOutputOr_parallel_not_working(Native.ExclusiveNativeBufferRGBTuple aMin, Native.ExclusiveNativeBufferRGBTuple aMax, Native.ExclusiveNativeBufferRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			Parallel.Invoke(
				() => {
					TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.R, aMin.R, aMax.R, aResult);
				},
				() =>{
					TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult);
				},
				() =>{
					TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.B, aMin.B, aMax.B, aResult);
				});
		}

		/// <summary>
		/// All three channels use the Or kernel, so this second direction adds to the buffer filled
		/// by the first.
		/// </summary>
		private static unsafe void RGBCompareImageSignedByteSinglechannelOutputOr(Native.ExclusiveNativeBufferRGBTuple aMin, Native.ExclusiveNativeBufferRGBTuple aMax, Native.ExclusiveNativeBufferRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.R, aMin.R, aMax.R, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.B, aMin.B, aMax.B, aResult);
		}

		/// <summary>
		/// Gray-plus-RGB direction selection. With both flags the live-band result is written first
		/// and the reference-band result is added with Or kernels; with neither flag nothing is
		/// written.
		/// </summary>
		private static unsafe void GrRGBCompareSignedChannelsSinglechannelOutput(
			Native.ExclusiveNativeBuffer aFeatureMap, bool aCompareMinMaxRefToLive,
			bool aCompareMinMaxLiveToRef, Native.ExclusiveNativeBufferGrRGBTuple aInAvgRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInMinRef, Native.ExclusiveNativeBufferGrRGBTuple aInMaxRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgLive, Native.ExclusiveNativeBufferGrRGBTuple aInMinLive,
			Native.ExclusiveNativeBufferGrRGBTuple aInMaxLive, Native.ExclusiveNativeBuffer aOutDefectRGB)
		{
			if (aCompareMinMaxLiveToRef & aCompareMinMaxRefToLive)
			{
				GrRGBCompareImageSignedByteSinglechannelOutput(aFeatureMap, aInMinLive, aInMaxLive, aInAvgRef, aOutDefectRGB);
				GrRGBCompareImageSignedByteSinglechannelOutputOr(aFeatureMap, aInMinRef, aInMaxRef, aInAvgLive, aOutDefectRGB);
			}
			else if (aCompareMinMaxLiveToRef && !aCompareMinMaxRefToLive)
			{
				GrRGBCompareImageSignedByteSinglechannelOutput(aFeatureMap, aInMinLive, aInMaxLive, aInAvgRef, aOutDefectRGB);
			}
			else if (!aCompareMinMaxLiveToRef & aCompareMinMaxRefToLive)
			{
				GrRGBCompareImageSignedByteSinglechannelOutput(aFeatureMap, aInMinRef, aInMaxRef, aInAvgLive, aOutDefectRGB);
			}
		}

		/// <summary>
		/// In gray-only configuration only the gray plane is compared. Otherwise green starts the
		/// buffer, gray is added through the AndMask kernel with aFeatureMap, and red and blue are
		/// added through the AndNotMask kernels with the same map.
		/// </summary>
		private static unsafe void GrRGBCompareImageSignedByteSinglechannelOutput(Native.ExclusiveNativeBuffer aFeatureMap, Native.ExclusiveNativeBufferGrRGBTuple aMin, Native.ExclusiveNativeBufferGrRGBTuple aMax, Native.ExclusiveNativeBufferGrRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			if (Brilato.Core.InspectionConfig.nqColorInspectionSettings.IsGrayScaleOnly)
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.mGray, aMin.mGray, aMax.mGray, aResult);
				return;
			}
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.G, aMin.G, aMax.G, aResult); //computational saving

			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualWithAndMaskSignedByteOr(aFeatureMap, aAvg.mGray, aMin.mGray, aMax.mGray, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualWithAndNotMaskSignedByteOr(aFeatureMap, aAvg.R, aMin.R, aMax.R, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualWithAndNotMaskSignedByteOr(aFeatureMap, aAvg.B, aMin.B, aMax.B, aResult);
		}

		/// <summary>
		/// Second-direction counterpart in which every kernel, green included, is an Or kernel, so
		/// nothing from the first direction is lost.
		/// </summary>
		private static unsafe void GrRGBCompareImageSignedByteSinglechannelOutputOr(Native.ExclusiveNativeBuffer aFeatureMap, Native.ExclusiveNativeBufferGrRGBTuple aMin, Native.ExclusiveNativeBufferGrRGBTuple aMax, Native.ExclusiveNativeBufferGrRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			if (Brilato.Core.InspectionConfig.nqColorInspectionSettings.IsGrayScaleOnly)
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.mGray, aMin.mGray, aMax.mGray, aResult);
				return;
			}
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult); // computational saving

			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualWithAndMaskSignedByteOr(aFeatureMap, aAvg.mGray, aMin.mGray, aMax.mGray, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualWithAndNotMaskSignedByteOr(aFeatureMap, aAvg.R, aMin.R, aMax.R, aResult);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualWithAndNotMaskSignedByteOr(aFeatureMap, aAvg.B, aMin.B, aMax.B, aResult);
		}

		/// <summary>
		/// Gray-plus-green tuples compared into separate gray and green result planes, following
		/// the same direction rules as the RGB multichannel variant.
		/// </summary>
		private static unsafe void GrGCompareSignedChannelsMultichannelOutput(bool aCompareMinMaxRefToLive,
			bool aCompareMinMaxLiveToRef, Native.ExclusiveNativeBufferGrRGBTuple aInAvgRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInMinRef, Native.ExclusiveNativeBufferGrRGBTuple aInMaxRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgLive, Native.ExclusiveNativeBufferGrRGBTuple aInMinLive,
			Native.ExclusiveNativeBufferGrRGBTuple aInMaxLive, Native.ExclusiveNativeBufferGrRGBTuple aOutDefectGrG)
		{
			if (aCompareMinMaxLiveToRef)
			{
				GrGCompareImageSignedByteMultichannelOutput(aInMinLive, aInMaxLive, aInAvgRef, aOutDefectGrG);

				if (aCompareMinMaxRefToLive)
				{
					GrGCompareImageSignedByteMultichannelOutputOr(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectGrG);
				}
			}

			if (aCompareMinMaxRefToLive && !aCompareMinMaxLiveToRef)
			{
				GrGCompareImageSignedByteMultichannelOutput(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectGrG);
			}
		}

		private static unsafe void GrGCompareImageSignedByteMultichannelOutput(Native.ExclusiveNativeBufferGrRGBTuple aMin, Native.ExclusiveNativeBufferGrRGBTuple aMax, Native.ExclusiveNativeBufferGrRGBTuple aAvg, Native.ExclusiveNativeBufferGrRGBTuple aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.Gray, aMin.Gray, aMax.Gray, aResult.Gray);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.G, aMin.G, aMax.G, aResult.G);
		}

		private static unsafe void GrGCompareImageSignedByteMultichannelOutputOr(Native.ExclusiveNativeBufferGrRGBTuple aMin, Native.ExclusiveNativeBufferGrRGBTuple aMax, Native.ExclusiveNativeBufferGrRGBTuple aAvg, Native.ExclusiveNativeBufferGrRGBTuple aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.Gray, aMin.Gray, aMax.Gray, aResult.Gray);
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult.G);
		}

		/// <summary>
		/// Single-buffer gray-plus-green comparison used by ProfiledDefectDetectGrGSigned; the live
		/// band is compared first, and the reference band is added when both flags are set.
		/// </summary>
		private static unsafe void GrGCompareSignedChannelsSinglechannelOutput(
			bool aCompareMinMaxRefToLive, bool aCompareMinMaxLiveToRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInMinRef, Native.ExclusiveNativeBufferGrRGBTuple aInMaxRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgLive, Native.ExclusiveNativeBufferGrRGBTuple aInMinLive,
			Native.ExclusiveNativeBufferGrRGBTuple aInMaxLive, Native.ExclusiveNativeBuffer aOutDefectGrG)
		{
			if (aCompareMinMaxLiveToRef)
			{
				GrGCompareImageSignedByteSinglechannelOutput(aInMinLive, aInMaxLive, aInAvgRef, aOutDefectGrG);

				if (aCompareMinMaxRefToLive)
				{
					GrGCompareImageSignedByteSinglechannelOutputOr(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectGrG);
				}
			}

			if (aCompareMinMaxRefToLive && !aCompareMinMaxLiveToRef)
			{
				GrGCompareImageSignedByteSinglechannelOutput(aInMinRef, aInMaxRef, aInAvgLive, aOutDefectGrG);
			}
		}

		/// <summary>
		/// Gray starts the buffer; green is added with Or unless the configuration is gray-only.
		/// </summary>
		private static unsafe void GrGCompareImageSignedByteSinglechannelOutput(Native.ExclusiveNativeBufferGrRGBTuple aMin, Native.ExclusiveNativeBufferGrRGBTuple aMax, Native.ExclusiveNativeBufferGrRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(aAvg.Gray, aMin.Gray, aMax.Gray, aResult);
			if (!Brilato.Core.InspectionConfig.nqColorInspectionSettings.IsGrayScaleOnly)
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult);
			}
		}

		/// <summary>
		/// Both planes use Or kernels here, keeping the first direction's result.
		/// </summary>
		private static unsafe void GrGCompareImageSignedByteSinglechannelOutputOr(Native.ExclusiveNativeBufferGrRGBTuple aMin, Native.ExclusiveNativeBufferGrRGBTuple aMax, Native.ExclusiveNativeBufferGrRGBTuple aAvg, Native.ExclusiveNativeBuffer aResult)
		{
			TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.Gray, aMin.Gray, aMax.Gray, aResult);
			if (!Brilato.Core.InspectionConfig.nqColorInspectionSettings.IsGrayScaleOnly)
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByteOr(aAvg.G, aMin.G, aMax.G, aResult);
			}
		}
		#region GrayG
		/// <summary>
		/// Defect detection for the gray-plus-green path: band comparison into aOutDefectRGB,
		/// zone-based suppression, then morphology, masking, blob filtering and indexing in
		/// ProfiledDefectDetectCombinedMultipleZones. Returns the blob volume, or 0 when neither
		/// comparison direction has data.
		/// </summary>
		public int ProfiledDefectDetectGrGSigned(TimeProfileDefectDetect aTimeProfile, int[,] lanesLeft, int[] imagesTop,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgRef, Native.ExclusiveNativeBufferGrRGBTuple aInMinRef, Native.ExclusiveNativeBufferGrRGBTuple aInMaxRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgLive, Native.ExclusiveNativeBufferGrRGBTuple aInMinLive, Native.ExclusiveNativeBufferGrRGBTuple aInMaxLive,
			bool aCompareMinMaxRefToLive, bool aCompareMinMaxLiveToRef, bool aCombinedAnalyze, JalbeNix.AuxiliaryInspection.InspectionZonesInfo zoneInfo,
			Native.ExclusiveNativeBuffer primaryByteBuffer,	Native.ExclusiveNativeBuffer aInFeatureMap, Native.ExclusiveNativeBuffer aOutDefectRGB,
			int aSnowNeighboors, int aSnowDestroyLoop, int aOpenByESNeighboors, int aOpenByESLoop,
			TubeSpeedAlgorithms.nqBlobFilter aBlobFilters, Native.ExclusiveNativeBuffer aOutDefectPreparedRGB, Native.ExclusiveNativeBuffer aOutDefectResultRGB, ref int[,] aOutRes,
			Native.ExclusiveNativeBuffer aTmp1, Native.ExclusiveNativeBuffer aTmp2, Native.ExclusiveNativeBuffer aTmp3, bool fastAutoWaste)
		{
			// Only combined analysis is supported; a call with aCombinedAnalyze false throws
			// before any buffer is touched.
			if (aCombinedAnalyze != true)
			{
				throw new InvalidOperationException("nqFineInspection.ProfiledDefectDetectGrG is fully implemented only for combined channel defect detection!");
			}

			if (aBlobFilters == null)
			{
				throw new ArgumentNullException("aBlobFilters");
			}

			// just make sure that enough data was given to compare
			aCompareMinMaxRefToLive = aCompareMinMaxRefToLive && aInAvgLive != null && aInAvgLive.Gray != null && aInAvgLive.Gray.ColumnsInUse > 0 && aInAvgLive.G != null && primaryByteBuffer != null;
			aCompareMinMaxLiveToRef = aCompareMinMaxLiveToRef && aInAvgRef != null && aInAvgRef.Gray != null && aInAvgRef.Gray.ColumnsInUse > 0 && aInAvgRef.G != null && primaryByteBuffer != null;

			int result = 0;

			// When both directions drop out nothing is compared or written and 0 is returned.
			if (aCompareMinMaxRefToLive | aCompareMinMaxLiveToRef)
			{
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeComparison.StartMeasure();
				}

				GrGCompareSignedChannelsSinglechannelOutput(aCompareMinMaxRefToLive, aCompareMinMaxLiveToRef, aInAvgRef, aInMinRef, aInMaxRef,
					aInAvgLive, aInMinLive, aInMaxLive, aOutDefectRGB);

				if (aTimeProfile != null)
				{
					aTimeProfile.TimeComparison.StopMeasure();
				}

				var textInspection = Brilato.Core.TextInspection.TextInspectionControl.Instance;

				// Text-zone grid suppression runs whenever the text control requests it,
				// regardless of IsActive; texture suppression below is also gated by the texture
				// control's IsActive.
				if (textInspection.NeedsDefectSuppressionOnGridLines)
				{
					foreach (var zone in textInspection.GetZones())
					{
						zone.FeatureDetection.ApplyDefectSuppressionOnGridLines(aOutDefectRGB, 0, 1);
					}
				}

				var textureInspection = Brilato.Core.TextureInspection.TextureInspectionControl.Instance;

				if (textureInspection.IsActive)
				{
					if (textureInspection.NeedsDefectSuppressionOnGridLines)
					{
						foreach (var zone in textureInspection.GetZones())
						{
							zone.TextureInspection.ApplyDefectSuppressionOnGridLines(aOutDefectRGB, 0, 1);
						}
					}

					// Background suppression per texture zone comes after grid suppression; both
					// edit aOutDefectRGB before morphology.
					if (textureInspection.Settings.SuppressBackgroundDefects)
					{
						foreach (Brilato.Core.TextureInspection.TextureInspectionZone zone in textureInspection.GetZones())
						{
							zone.TextureInspection.SuppressBackgroundDefects(aOutDefectRGB, true);
						}
					}
				}

				result = ProfiledDefectDetectCombinedMultipleZones(aTimeProfile, lanesLeft, imagesTop, zoneInfo, primaryByteBuffer, aInFeatureMap, aOutDefectRGB,
					aSnowNeighboors, aSnowDestroyLoop, aOpenByESNeighboors, aOpenByESLoop, aBlobFilters,
					aOutDefectPreparedRGB, aOutDefectResultRGB, ref aOutRes, aTmp1, aTmp2, aTmp3, fastAutoWaste);
			}

			return result;
		}

		/// <param name="lanesLeft">Y starts for each lane. Input: int[,] lanesLeft = new int[2,NumberOfLanes]</param>
		public int ProfiledDefectDetectGrRGBSigned(TimeProfileDefectDetect aTimeProfile,
			int[,] lanesLeft, int[] imagesTop,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgRef, Native.ExclusiveNativeBufferGrRGBTuple aInMinRef, Native.ExclusiveNativeBufferGrRGBTuple aInMaxRef,
			Native.ExclusiveNativeBufferGrRGBTuple aInAvgLive, Native.ExclusiveNativeBufferGrRGBTuple aInMinLive, Native.ExclusiveNativeBufferGrRGBTuple aInMaxLive,
			bool aCompareMinMaxRefToLive, bool aCompareMinMaxLiveToRef, bool aCombinedAnalyze,
			JalbeNix.AuxiliaryInspection.InspectionZonesInfo zoneInfo,
			Native.ExclusiveNativeBuffer primaryByteBuffer,
			Native.ExclusiveNativeBuffer aInFeatureMap, Native.ExclusiveNativeBuffer aOutDefectRGB,
			int aSnowNeighboors, int aSnowDestroyLoop, int aOpenByESNeighboors, int aOpenByESLoop,
			TubeSpeedAlgorithms.nqBlobFilter aBlobFilters, Native.ExclusiveNativeBuffer aOutDefectPreparedRGB, Native.ExclusiveNativeBuffer aOutDefectResultRGB, ref int[,] aOutRes,
			Native.ExclusiveNativeBuffer aTmp1, Native.ExclusiveNativeBuffer aTmp2, Native.ExclusiveNativeBuffer aTmp3, bool fastAutoWaste)
		{
			if (aCombinedAnalyze != true)
			{
				throw new InvalidOperationException("nqFineInspection.ProfiledDefectDetectRGBis fully implemented only for combined channel defect detection!");
			}

			if (aBlobFilters == null)
			{
				throw new ArgumentNullException("aBlobFilters");
			}

			// just make sure that enough data was given to compare
			aCompareMinMaxRefToLive = aCompareMinMaxRefToLive && aInAvgLive != null && aInAvgLive.R != null && aInAvgLive.R.ColumnsInUse > 0 && aInAvgLive.G != null && aInAvgLive.B != null && primaryByteBuffer != null;
			aCompareMinMaxLiveToRef = aCompareMinMaxLiveToRef && aInAvgRef != null && aInAvgRef.R != null && aInAvgRef.R.ColumnsInUse > 0 && aInAvgRef.G != null && aInAvgRef.B != null && primaryByteBuffer != null;

			int result = 0;

			if (aCompareMinMaxRefToLive | aCompareMinMaxLiveToRef)
			{
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeComparison.StartMeasure();
				}
				GrRGBCompareSignedChannelsSinglechannelOutput(aInFeatureMap, aCompareMinMaxRefToLive, aCompareMinMaxLiveToRef, aInAvgRef, aInMinRef, aInMaxRef,
					aInAvgLive, aInMinLive, aInMaxLive, aOutDefectRGB);

				if (aTimeProfile != null)
				{
					aTimeProfile.TimeComparison.StopMeasure();
				}

				var textInspection = Brilato.Core.TextInspection.TextInspectionControl.Instance;

				if (textInspection.NeedsDefectSuppressionOnGridLines)
				{
					foreach (var zone in textInspection.GetZones())
					{
						zone.FeatureDetection.ApplyDefectSuppressionOnGridLines(aOutDefectRGB, 0, 1);
					}
				}

				var textureInspection = Brilato.Core.TextureInspection.TextureInspectionControl.Instance;

				if (textureInspection.IsActive)
				{
					if (textureInspection.NeedsDefectSuppressionOnGridLines)
					{
						foreach (Brilato.Core.TextureInspection.TextureInspectionZone zone in textureInspection.GetZones())
						{
							zone.TextureInspection.ApplyDefectSuppressionOnGridLines(aOutDefectRGB, 0, 1);
						}
					}

					if (textureInspection.Settings.SuppressBackgroundDefects)
					{
						foreach (Brilato.Core.TextureInspection.TextureInspectionZone zone in textureInspection.GetZones())
						{
							zone.TextureInspection.SuppressBackgroundDefects(aOutDefectRGB, true);
						}
					}
				}

				result = ProfiledDefectDetectCombinedMultipleZones(aTimeProfile, lanesLeft,imagesTop, zoneInfo, primaryByteBuffer, aInFeatureMap, aOutDefectRGB,
					aSnowNeighboors, aSnowDestroyLoop, aOpenByESNeighboors, aOpenByESLoop, aBlobFilters,
					aOutDefectPreparedRGB, aOutDefectResultRGB, ref aOutRes, aTmp1, aTmp2, aTmp3, fastAutoWaste);
			}

			return result;
		}
		#endregion

		/// <summary>
		/// Turns a raw defect mask into a filtered and indexed result: morphology into
		/// aOutDefectPrepared, AND with primaryByteBuffer into aOutDefectResult, blob filtering in
		/// place, then per-lane defect indices into aOutRes. Returns the filtered blob volume.
		/// </summary>
		private int ProfiledDefectDetectCombinedMultipleZones(TimeProfileDefectDetect aTimeProfile, int[,] lanesLeft, int[] imagesTop, JalbeNix.AuxiliaryInspection.InspectionZonesInfo zoneInfo,
					Native.ExclusiveNativeBuffer primaryByteBuffer, Native.ExclusiveNativeBuffer aInFeatureMap, Native.ExclusiveNativeBuffer aOutDefect,
					int aSnowNeighboors, int aSnowDestroyLoop, int aOpenByESNeighboors, int aOpenByESLoop,
					TubeSpeedAlgorithms.nqBlobFilter aBlobFilters, Native.ExclusiveNativeBuffer aOutDefectPrepared, Native.ExclusiveNativeBuffer aOutDefectResult, ref int[,] aOutRes,
					Native.ExclusiveNativeBuffer aTmp1, Native.ExclusiveNativeBuffer aTmp2, Native.ExclusiveNativeBuffer aTmp3, bool fastAutoWaste)
		{
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMorphology.StartMeasure();
			}
			// With both synchronisations disabled the raw mask is copied through unchanged, so
			// shrink and open are skipped.
			if (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation)
			{
				Native.ExclusiveNativeBuffer.CloneData(aOutDefect, aOutDefectPrepared);
			}
			else
			{
				Native.ExclusiveNativeBuffer buf08 = null;
				// Without an open step the shrink writes straight into aOutDefectPrepared; with
				// one it writes to aTmp1, which the open then reads. aTmp2 is scratch for both
				// steps and aTmp3 for the open.
				if (aOpenByESLoop == 0)
				{
					buf08 = aOutDefectPrepared;
				} else
				{
					buf08 = aTmp1;
				}
				
				TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(aOutDefect, buf08, aTmp2, aSnowNeighboors, aSnowDestroyLoop); // No border update
				if (aOpenByESLoop != 0)
				{
					TubeSpeedAlgorithms.nqAlgorithms.fastOpenByESNof8(aTmp1, aOutDefectPrepared, aTmp2, aTmp3, aOpenByESNeighboors, aOpenByESLoop); // No border update
				}
			}

			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMorphology.StopMeasure();
			}
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeLaneMask.StartMeasure();
			}

			var localInspSettings = Brilato.Core.tsProductionData.Instance.ZoneProcessing;

			int volumen = 0;

			// Only defects inside the primary byte mask survive; the call also reports whether any
			// pixel remains, which lets the rest be skipped.
			bool hasDefects = TubeSpeedAlgorithms.nqAlgorithms.fastOperatorANDByte_256(aOutDefectPrepared, primaryByteBuffer, aOutDefectResult);

			// Debug dumps of the intermediate masks are issued through the production
			// zone-processing object at each stage.
			localInspSettings.DebugSaveImageFromCompressedBuffer(aOutDefectResult, "ProfiledDefectDetectCombined_DefectResult_unfiltered_primary.bmp", true);

			if (aTimeProfile != null)
			{
				aTimeProfile.TimeLaneMask.StopMeasure();
			}

			// No surviving pixel means no blobs: 0 is returned before blob filtering, and aOutRes
			// is not updated.
			if (hasDefects != true)
			{
				return 0;
			}

			if (aBlobFilters != null)
			{
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeBlobFilter.StartMeasure();
				}
				// Per-lane blob counts are cleared before ApplyInPlace fills them for this repeat;
				// ApplyInPlace also edits aOutDefectResult and returns the remaining volume.
				if (aBlobFilters.BlobFilterEnabled)
				{
					var textureInspection = Brilato.Core.TextureInspection.TextureInspectionControl.Instance;
					Array.Clear(zoneInfo.LaneDefects.CurrentRepeatLaneDefectBlobCount, 0, zoneInfo.LaneDefects.CurrentRepeatLaneDefectBlobCount.Length);
					volumen = aBlobFilters.ApplyInPlace(aOutDefectResult, aInFeatureMap, zoneInfo.InspectionZones, fastAutoWaste, zoneInfo.LanesColumn2IndexMask, zoneInfo.LaneDefects.CurrentRepeatLaneDefectBlobCount);
					if (textureInspection.IsActive)
					{
						// AddLaneDefect on the lane defect record is called only while texture
						// inspection is active.
						zoneInfo.LaneDefects.AddLaneDefect();
					}

					localInspSettings.DebugSaveImageFromCompressedBuffer(aOutDefectResult, "ProfiledDefectDetectCombined_DefectResult_filtered_primary.bmp", true);
					localInspSettings.DebugSaveImageFromBuffer(zoneInfo.InspectionZones, "ProfiledDefectDetectCombined_ZoneMap.bmp", false, false);

					aBlobFilters.HasDefects = volumen > 0;
				}
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeBlobFilter.StopMeasure();
				}
			}

			// A disabled blob filter leaves volumen at 0, so no defect is reported and aOutRes is
			// not updated even when pixels survived the mask.
			if (volumen == 0)
			{
				return 0;
			}

			if (aTimeProfile != null)
			{
				aTimeProfile.TimeDefectAssign.StartMeasure();
			}

			// aOutRes = int[n,4] with n=[0..NumberOfLanes], format= uint_x1, uint_x2, uint_y1, uint_y2 list of indices and x/y image-ltrb-coords
			TubeSpeedAlgorithms.nqAlgorithms.fastIndexOfDefectByteDefectFlag(lanesLeft, imagesTop, 3, 3, aOutDefectResult, aOutRes);

			localInspSettings.DebugSaveImageFromCompressedBuffer(aOutDefectResult, "ProfiledDefectDetectCombined_DefectResult_After_fastIndexOfDefectByte.bmp", true);

			if (aTimeProfile != null)
			{
				aTimeProfile.TimeDefectAssign.StopMeasure();
			}

			return volumen;
		}


		/// <summary>
		/// Sets the in-use size and returns the same buffer so the call can be used inline.
		/// </summary>
		private static Native.ExclusiveNativeBuffer AssignColumnsAndRows(Native.ExclusiveNativeBuffer buffer, int columnsInUse, int rowsInUse)
		{
			buffer.ColumnsInUse = columnsInUse;
			buffer.RowsInUse = rowsInUse;
			return buffer;
		}

		/// <summary>
		/// Zero radii return before any check, so outImage is neither validated nor written and
		/// keeps what it held; the whole-image builders rely on this by aliasing their temp buffer
		/// to the output when no dilation is wanted.
		/// </summary>
		private static void DilateSignedByte(Native.ExclusiveNativeBuffer inImage, Native.ExclusiveNativeBuffer outImage, int radiusX, int radiusY)
		{
			if (radiusX == 0 && radiusY == 0)
			{
				return;
			}
			if (outImage == null)
			{
				throw new ArgumentNullException("outImage");
			}
			outImage.ColumnsInUse = inImage.ColumnsInUse;
			outImage.RowsInUse = inImage.RowsInUse;
			// Equal radii of 1 or 2 use the native kernel with connectivity 8 or 24.
			if (radiusX == radiusY && radiusX < 3)
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(inImage, outImage, connectivity[radiusX]);
				return;
			}
			// Other radius pairs, e.g. 3 by 3 or 2 by 1, go through OCV over the whole in-use
			// area. inImage is converted in place before the call and not converted back, so it
			// holds the shifted values afterwards, while outImage is converted back to signed.
			Rectangle bounds = new Rectangle(0, 0, inImage.ColumnsInUse, inImage.RowsInUse);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(inImage, inImage, bounds.X, bounds.Y, bounds.Width, bounds.Height);
			Brilato.Core.TextInspection.OCV.Dilate(inImage, outImage, radiusX, radiusY, bounds, true);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(outImage, outImage, bounds.X, bounds.Y, bounds.Width, bounds.Height);
		}

		/// <summary>
		/// Zone-bounded dilation for a text zone: work is limited to the zone's downsampled text
		/// rectangle, and the native kernel uses the zone's left and right stripe temp rows chosen
		/// by tempBufNo.
		/// </summary>
		private unsafe static void DilateSignedByte(Brilato.Core.TextInspection.TextInspectionZone zone, Native.ExclusiveNativeBuffer inImage, Native.ExclusiveNativeBuffer outImage, int radiusX, int radiusY, int tempBufNo)
		{
			if (radiusX == 0 && radiusY == 0)
			{
				return;
			}

			if (outImage == null)
			{
				throw new ArgumentNullException("outImage");
			}
			outImage.ColumnsInUse = inImage.ColumnsInUse;
			outImage.RowsInUse = inImage.RowsInUse;

			var roi = zone.FeatureDetection.TextZoneDownsampled;

			if (radiusX == radiusY && radiusX < 3)
			{
				// Concurrent callers on the same zone pass different tempBufNo values (0 to 7), so
				// parallel tasks use separate stripe rows; the rows are pinned only for the
				// duration of the native call.
				fixed (byte* dataLeft = &zone.ZoneLeftStripeTmp[tempBufNo, 0], dataRight = &zone.ZoneRightStripeTmp[tempBufNo, 0])
				{
					TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(inImage.MemoryPtr, inImage.ColumnsInUse, inImage.Stride, outImage.MemoryPtr, connectivity[radiusX], roi.X, roi.Y, roi.Width, roi.Height, dataLeft, zone.ZoneStripeTmpStride, dataRight, zone.ZoneStripeTmpStride);
				}
				return;
			}

			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(inImage, inImage, roi.X, roi.Y, roi.Width, roi.Height); // -128..127 --> 0..255
			Brilato.Core.TextInspection.OCV.Dilate(inImage, outImage, radiusX, radiusY, roi, true);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(outImage, outImage, roi.X, roi.Y, roi.Width, roi.Height); // 0..255 --> -128..127
		}

		/// <summary>
		/// Texture-zone twin of the text-zone overload, bounded by the zone's downsampled texture
		/// rectangle.
		/// </summary>
		private unsafe static void DilateSignedByte(Brilato.Core.TextureInspection.TextureInspectionZone zone, Native.ExclusiveNativeBuffer inImage, Native.ExclusiveNativeBuffer outImage, int radiusX, int radiusY, int tempBufNo)
		{
			if (radiusX == 0 && radiusY == 0)
			{
				return;
			}

			if (outImage == null)
			{
				throw new ArgumentNullException("outImage");
			}
			outImage.ColumnsInUse = inImage.ColumnsInUse;
			outImage.RowsInUse = inImage.RowsInUse;

			var roi = zone.TextureInspection.TextureZoneDownsampled; 
			if (radiusX == radiusY && radiusX < 3)
			{
				fixed (byte* dataLeft = &zone.ZoneLeftStripeTmp[tempBufNo, 0], dataRight = &zone.ZoneRightStripeTmp[tempBufNo, 0])
				{
					TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(inImage.MemoryPtr, inImage.ColumnsInUse, inImage.Stride, outImage.MemoryPtr, connectivity[radiusX], roi.X, roi.Y, roi.Width, roi.Height, dataLeft, zone.ZoneStripeTmpStride, dataRight, zone.ZoneStripeTmpStride);
				}
				return;
			}

			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(inImage, inImage, roi.X, roi.Y, roi.Width, roi.Height); // -128..127 --> 0..255
			Brilato.Core.TextInspection.OCV.Dilate(inImage, outImage, radiusX, radiusY, roi, true);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(outImage, outImage, roi.X, roi.Y, roi.Width, roi.Height); // 0..255 --> -128..127
		}

		/// <summary>
		/// Wrapper around OCV Erode
		/// </summary>
		private static void ErodeSignedByte(Native.ExclusiveNativeBuffer inImage, Native.ExclusiveNativeBuffer outImage, int radiusX, int radiusY)
		{
			if (radiusX == 0 && radiusY == 0)
			{
				return;
			}
			if (outImage == null)
			{
				throw new ArgumentNullException("outImage");
			}
			outImage.ColumnsInUse = inImage.ColumnsInUse;
			outImage.RowsInUse = inImage.RowsInUse;
			if (radiusX == radiusY && radiusX < 3)
			{
				TubeSpeedAlgorithms.nqAlgorithms.fastErosionSignedByte(inImage, outImage, connectivity[radiusX]);
				return;
			}
			Rectangle bounds = new Rectangle(0, 0, inImage.ColumnsInUse, inImage.RowsInUse);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(inImage, inImage, bounds.X, bounds.Y, bounds.Width, bounds.Height);
			Brilato.Core.TextInspection.OCV.Erode(inImage, outImage, radiusX, radiusY, bounds, true);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(outImage, outImage, bounds.X, bounds.Y, bounds.Width, bounds.Height);
		}

		/// <summary>
		/// Text-zone erosion with the same rectangle and stripe-row handling as the text-zone
		/// dilation.
		/// </summary>
		private unsafe static void ErodeSignedByte(Brilato.Core.TextInspection.TextInspectionZone zone, Native.ExclusiveNativeBuffer inImage, Native.ExclusiveNativeBuffer outImage, int radiusX, int radiusY, int tempBufNo)
		{
			if (radiusX == 0 && radiusY == 0)
			{
				return;
			}
			if (outImage == null)
			{
				throw new ArgumentNullException("outImage");
			}
			outImage.ColumnsInUse = inImage.ColumnsInUse;
			outImage.RowsInUse = inImage.RowsInUse;

			var roi = zone.FeatureDetection.TextZoneDownsampled;
			if (radiusX == radiusY && radiusX < 3)
			{
				fixed (byte* dataLeft = &zone.ZoneLeftStripeTmp[tempBufNo, 0], dataRight = &zone.ZoneRightStripeTmp[tempBufNo, 0])
				{
					TubeSpeedAlgorithms.nqAlgorithms.fastErosionSignedByte(inImage.MemoryPtr, inImage.ColumnsInUse, inImage.Stride, outImage.MemoryPtr, connectivity[radiusX], roi.X, roi.Y, roi.Width, roi.Height, dataLeft, zone.ZoneStripeTmpStride, dataRight, zone.ZoneStripeTmpStride);
				}
				return;
			}

			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(inImage, inImage, roi.X, roi.Y, roi.Width, roi.Height); // -128..127 --> 0..255
			Brilato.Core.TextInspection.OCV.Erode(inImage, outImage, radiusX, radiusY, roi, true);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(outImage, outImage, roi.X, roi.Y, roi.Width, roi.Height); // 0..255 --> -128..127
		}

		/// <summary>
		/// Texture-zone erosion, bounded by the zone's downsampled texture rectangle.
		/// </summary>
		private unsafe static void ErodeSignedByte(Brilato.Core.TextureInspection.TextureInspectionZone zone, Native.ExclusiveNativeBuffer inImage, Native.ExclusiveNativeBuffer outImage, int radiusX, int radiusY, int tempBufNo)
		{
			if (radiusX == 0 && radiusY == 0)
			{
				return;
			}
			if (outImage == null)
			{
				throw new ArgumentNullException("outImage");
			}
			outImage.ColumnsInUse = inImage.ColumnsInUse;
			outImage.RowsInUse = inImage.RowsInUse;

			var roi = zone.TextureInspection.TextureZoneDownsampled;
			if (radiusX == radiusY && radiusX < 3)
			{
				fixed (byte* dataLeft = &zone.ZoneLeftStripeTmp[tempBufNo, 0], dataRight = &zone.ZoneRightStripeTmp[tempBufNo, 0])
				{
					TubeSpeedAlgorithms.nqAlgorithms.fastErosionSignedByte(inImage.MemoryPtr, inImage.ColumnsInUse, inImage.Stride, outImage.MemoryPtr, connectivity[radiusX], roi.X, roi.Y, roi.Width, roi.Height, dataLeft, zone.ZoneStripeTmpStride, dataRight, zone.ZoneStripeTmpStride);
				}
				return;
			}

			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(inImage, inImage, roi.X, roi.Y, roi.Width, roi.Height); // -128..127 --> 0..255
			Brilato.Core.TextInspection.OCV.Erode(inImage, outImage, radiusX, radiusY, roi, true);
			TubeSpeedAlgorithms.nqAlgorithms.convert_to_signed_unsigned_byte(outImage, outImage, roi.X, roi.Y, roi.Width, roi.Height); // 0..255 --> -128..127

		}

		/// <summary>
		/// Builds the whole-image live min/max bands for the gray, red, green and blue planes: one
		/// split computes per-pixel minima and maxima widened by the given tolerances, then, with
		/// registration active, the max planes are dilated and the min planes eroded.
		/// </summary>
		public void ProfiledGrRGBCreateMinMaxSigned(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings, TimeProfileCreateMinMax aTimeProfile,
			Native.ExclusiveNativeBuffer aInput, Native.ExclusiveNativeBufferGrRGBTuple aOutputMin, Native.ExclusiveNativeBufferGrRGBTuple aOutputMax,
			Native.ExclusiveNativeBufferGrRGBTuple aTempMin, Native.ExclusiveNativeBufferGrRGBTuple aTempMax,
			int erodeRadiusX, int erodeRadiusY, int dilateRadiusX, int dilateRadiusY,
			double lightToleranceGr, double lightToleranceR, double lightToleranceG, double lightToleranceB, double colorToleranceGr, double colorToleranceR, double colorToleranceG, double colorToleranceB)
		{
			var upperSettings = repeatSettings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as TubeContracts.Configuration.IInspectionSettings;

			// Negative radii are treated as zero, which also keeps the connectivity lookup in
			// range.
			erodeRadiusX = Math.Max(0, erodeRadiusX);
			erodeRadiusY = Math.Max(0, erodeRadiusY);
			dilateRadiusX = Math.Max(0, dilateRadiusX);
			dilateRadiusY = Math.Max(0, dilateRadiusY);
			// if erode or dilate is not needed: copy into target memory at once
			if ((erodeRadiusX == 0 && erodeRadiusY == 0) || (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMin = aOutputMin;
			}
			if ((dilateRadiusX == 0 && dilateRadiusY == 0) || (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMax = aOutputMax;
			}
			//Split and Min-Max
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StartMeasure();
			}
			
			// Gray weights come from the per-repeat basic inspection settings, the same ones the
			// average split in Signed_FineInspection uses.
			TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrBGRMinMaxByteClearBitsSigned(aInput, 
				upperSettings.RGB_to_Grayscale_WeightForRedChannel, 
				upperSettings.RGB_to_Grayscale_WeightForGreenChannel, 
				upperSettings.RGB_to_Grayscale_WeightForBlueChannel, 
				aTempMin, aTempMax, 
				0,
				lightToleranceGr, lightToleranceR, lightToleranceG, lightToleranceB, 
				colorToleranceGr, colorToleranceR, colorToleranceG, colorToleranceB);
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StopMeasure();
			}
			// Each of the eight tasks reads one temp plane and writes one output plane, so no two
			// tasks share a destination plane.
			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation) == false)
			{
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeErodeDilate.StartMeasure();
				}
				//Dilate opartion
				Parallel.Invoke(
				() => { DilateSignedByte(aTempMax.Gray, aOutputMax.Gray, dilateRadiusX, dilateRadiusY); },
				() => { DilateSignedByte(aTempMax.R, aOutputMax.R, dilateRadiusX, dilateRadiusY); },
				() => { DilateSignedByte(aTempMax.G, aOutputMax.G, dilateRadiusX, dilateRadiusY); },
				() => { DilateSignedByte(aTempMax.B, aOutputMax.B, dilateRadiusX, dilateRadiusY); },
				() => { ErodeSignedByte(aTempMin.Gray, aOutputMin.Gray, erodeRadiusX, erodeRadiusY); },
				() => { ErodeSignedByte(aTempMin.R, aOutputMin.R, erodeRadiusX, erodeRadiusY); },
				() => { ErodeSignedByte(aTempMin.G, aOutputMin.G, erodeRadiusX, erodeRadiusY); },
				() => { ErodeSignedByte(aTempMin.B, aOutputMin.B, erodeRadiusX, erodeRadiusY); }
				);
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeErodeDilate.StopMeasure();
				}
			}
		}

		/// <summary>
		/// Text-zone variant: radii come from the text settings' ErosionSize and DilationSize, the
		/// same value for both axes, and each text zone's bands are built inside that zone's
		/// rectangle. Radii are not clamped here.
		/// </summary>
		public void ProfiledGrRGBCreateMinMaxSigned(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings, TimeProfileCreateMinMax aTimeProfile,
			Native.ExclusiveNativeBuffer aInput, Native.ExclusiveNativeBufferGrRGBTuple aOutputMin, Native.ExclusiveNativeBufferGrRGBTuple aOutputMax, Native.ExclusiveNativeBufferGrRGBTuple aTempMin, Native.ExclusiveNativeBufferGrRGBTuple aTempMax,
			double lightToleranceGr, double lightToleranceR, double lightToleranceG, double lightToleranceB, double colorToleranceGr, double colorToleranceR, double colorToleranceG, double colorToleranceB)
		{
			if (aOutputMin == null)
			{
				throw new ArgumentNullException("aOutputMin");
			}
			if (aOutputMax == null)
			{
				throw new ArgumentNullException("aOutputMax");
			}
			if (aTempMin == null)
			{
				throw new ArgumentNullException("aTempMin");
			}
			if (aTempMax == null)
			{
				throw new ArgumentNullException("aTempMax");
			}

			var upperSettings = repeatSettings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as TubeContracts.Configuration.IInspectionSettings;

			var textInspectionControl = Brilato.Core.TextInspection.TextInspectionControl.Instance;

			int erodeRadiusX = textInspectionControl.Settings.ErosionSize;
			int erodeRadiusY = erodeRadiusX;
			int dilateRadiusX = textInspectionControl.Settings.DilationSize;
			int dilateRadiusY = dilateRadiusX;
			// Unlike the whole-image builder, zero radii do not alias temp to output; only
			// disabled registration does, and then the split writes the final bands directly.
			if (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation)
			{
				aTempMin = aOutputMin;
			}
			if (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation)
			{
				aTempMax = aOutputMax;
			}
			//Split and Min-Max
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StartMeasure();
			}
			TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrBGRMinMaxByteClearBitsSigned(aInput,
				upperSettings.RGB_to_Grayscale_WeightForRedChannel,
				upperSettings.RGB_to_Grayscale_WeightForGreenChannel,
				upperSettings.RGB_to_Grayscale_WeightForBlueChannel,
				aTempMin, aTempMax,
				0,
				lightToleranceGr, lightToleranceR, lightToleranceG, lightToleranceB,
				colorToleranceGr, colorToleranceR, colorToleranceG, colorToleranceB);
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StopMeasure();
			}

			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation) == false)
			{
				var textZones = textInspectionControl.GetZones();

				//Dilate opartion
				if (dilateRadiusX == 0 && dilateRadiusY == 0)
				{
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextInspection.TextInspectionZone zone, ParallelLoopState state, long index)
					{
						var roi = zone.FeatureDetection.TextZoneDownsampled;
						aTempMax.CopyRectangle(aOutputMax, roi);
					});
				}

				if (erodeRadiusX == 0 && erodeRadiusY == 0)
				{
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextInspection.TextInspectionZone zone, ParallelLoopState state, long index)
					{
						var roi = zone.FeatureDetection.TextZoneDownsampled;
						aTempMin.CopyRectangle(aOutputMin, roi);
					});
				}

				if (aTimeProfile != null) aTimeProfile.TimeErodeDilateTextZones.StartMeasure();

				// Zones are processed in parallel and, within a zone, eight tasks with stripe
				// indices 0 to 7 produce the four dilated max planes and the four eroded min
				// planes.
				Parallel.ForEach(textZones, delegate (Brilato.Core.TextInspection.TextInspectionZone zone, ParallelLoopState state, long index)
				{
					Parallel.Invoke(
						() =>
						{
							DilateSignedByte(zone, aTempMax.Gray, aOutputMax.Gray, dilateRadiusX, dilateRadiusY, 0);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.R, aOutputMax.R, dilateRadiusX, dilateRadiusY, 1);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.G, aOutputMax.G, dilateRadiusX, dilateRadiusY, 2);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.B, aOutputMax.B, dilateRadiusX, dilateRadiusY, 3);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.Gray, aOutputMin.Gray, erodeRadiusX, erodeRadiusY, 4);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.R, aOutputMin.R, erodeRadiusX, erodeRadiusY, 5);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.G, aOutputMin.G, erodeRadiusX, erodeRadiusY, 6);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.B, aOutputMin.B, erodeRadiusX, erodeRadiusY, 7);
						}
					);

				});

				if (aTimeProfile != null) aTimeProfile.TimeErodeDilateTextZones.StopMeasure();
			}
		}

		/// <summary>
		/// Texture-zone variant of the GrRGB builder with radii from the texture settings; the
		/// generic argument only distinguishes this overload from the text one.
		/// </summary>
		public void ProfiledGrRGBCreateMinMaxSigned<TInstance>(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings, TInstance inspectionControlInstance, TimeProfileCreateMinMax aTimeProfile,
			Native.ExclusiveNativeBuffer aInput, Native.ExclusiveNativeBufferGrRGBTuple aOutputMin, Native.ExclusiveNativeBufferGrRGBTuple aOutputMax, Native.ExclusiveNativeBufferGrRGBTuple aTempMin, Native.ExclusiveNativeBufferGrRGBTuple aTempMax,
			double lightToleranceGr, double lightToleranceR, double lightToleranceG, double lightToleranceB, double colorToleranceGr, 
			double colorToleranceR, double colorToleranceG, double colorToleranceB)
		{
			if (aOutputMin == null)
			{
				throw new ArgumentNullException("aOutputMin");
			}
			if (aOutputMax == null)
			{
				throw new ArgumentNullException("aOutputMax");
			}
			if (aTempMin == null)
			{
				throw new ArgumentNullException("aTempMin");
			}
			if (aTempMax == null)
			{
				throw new ArgumentNullException("aTempMax");
			}

			var upperSettings = repeatSettings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as TubeContracts.Configuration.IInspectionSettings;

			var textureInspectionControl = Brilato.Core.TextureInspection.TextureInspectionControl.Instance;

			int erodeRadiusX = textureInspectionControl.Settings.ErosionSize;
			int erodeRadiusY = erodeRadiusX;
			int dilateRadiusX = textureInspectionControl.Settings.DilationSize;
			int dilateRadiusY = dilateRadiusX;
			if (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation)
			{
				aTempMin = aOutputMin;
			}
			if (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation)
			{
				aTempMax = aOutputMax;
			}
			//Split and Min-Max
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StartMeasure();
			}
			TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrBGRMinMaxByteClearBitsSigned(aInput,
				upperSettings.RGB_to_Grayscale_WeightForRedChannel,
				upperSettings.RGB_to_Grayscale_WeightForGreenChannel,
				upperSettings.RGB_to_Grayscale_WeightForBlueChannel,
				aTempMin, aTempMax,
				0,
				lightToleranceGr, lightToleranceR, lightToleranceG, lightToleranceB,
				colorToleranceGr, colorToleranceR, colorToleranceG, colorToleranceB);
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StopMeasure();
			}

			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation) == false)
			{
				var textZones = textureInspectionControl.GetZones();

				//Dilate opartion
				if (dilateRadiusX == 0 && dilateRadiusY == 0)
				{
					// With a zero dilation radius each texture zone hands the four temp max planes
					// to CopyToReferencePreprocessedSubsampledGray instead of copying a rectangle
					// into the outputs; the same happens for the min planes when erosion is zero.
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextureInspection.TextureInspectionZone zone, ParallelLoopState state, long index)
					{
						var textureZoneDownsampled = zone.TextureInspection.TextureZoneDownsampled; 
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMax.R);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMax.G);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMax.B);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMax.Gray);
					});
				}

				if (erodeRadiusX == 0 && erodeRadiusY == 0)
				{
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextureInspection.TextureInspectionZone zone, ParallelLoopState state, long index)
					{
						var textureZoneDownsampled = zone.TextureInspection.TextureZoneDownsampled; 
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMin.R);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMin.G);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMin.B);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMin.Gray);
					});
				}

				if (aTimeProfile != null) aTimeProfile.TimeErodeDilateTextZones.StartMeasure();

				// Same per-zone parallel erode/dilate as the text variant, bounded by each zone's
				// texture rectangle.
				Parallel.ForEach(textZones, delegate (Brilato.Core.TextureInspection.TextureInspectionZone zone, ParallelLoopState state, long index)
				{
					Parallel.Invoke(
						() =>
						{
							DilateSignedByte(zone, aTempMax.Gray, aOutputMax.Gray, dilateRadiusX, dilateRadiusY, 0);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.R, aOutputMax.R, dilateRadiusX, dilateRadiusY, 1);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.G, aOutputMax.G, dilateRadiusX, dilateRadiusY, 2);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.B, aOutputMax.B, dilateRadiusX, dilateRadiusY, 3);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.Gray, aOutputMin.Gray, erodeRadiusX, erodeRadiusY, 4);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.R, aOutputMin.R, erodeRadiusX, erodeRadiusY, 5);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.G, aOutputMin.G, erodeRadiusX, erodeRadiusY, 6);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.B, aOutputMin.B, erodeRadiusX, erodeRadiusY, 7);
						}
					);

				});

				if (aTimeProfile != null) aTimeProfile.TimeErodeDilateTextZones.StopMeasure();
			}
		}

		/// <summary>
		/// Gray-plus-green version of the whole-image builder: same clamping, aliasing and
		/// registration rules, but only the gray and green planes are split, and four tasks run
		/// instead of eight.
		/// </summary>
		public void ProfiledGrGCreateMinMaxSigned(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings, TimeProfileCreateMinMax aTimeProfile,
			Native.ExclusiveNativeBuffer aInput, Native.ExclusiveNativeBufferGrRGBTuple aOutputMin, Native.ExclusiveNativeBufferGrRGBTuple aOutputMax, Native.ExclusiveNativeBufferGrRGBTuple aTempMin, Native.ExclusiveNativeBufferGrRGBTuple aTempMax,
			int erodeRadiusX, int erodeRadiusY, int dilateRadiusX, int dilateRadiusY, double lightToleranceGray, double lightToleranceG, double colorToleranceGray, double colorToleranceG)
		{
			var upperSettings = repeatSettings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as TubeContracts.Configuration.IInspectionSettings;
			
			erodeRadiusX = Math.Max(0, erodeRadiusX);
			erodeRadiusY = Math.Max(0, erodeRadiusY);
			dilateRadiusX = Math.Max(0, dilateRadiusX);
			dilateRadiusY = Math.Max(0, dilateRadiusY);
			// if erode or dilate is not needed: copy into target memory at once
			if ((erodeRadiusX == 0 && erodeRadiusY == 0) || (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMin = aOutputMin;
			}
			if ((dilateRadiusX == 0 && dilateRadiusY == 0) || (m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMax = aOutputMax;
			}
			//Split and Min-Max
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StartMeasure();
			}

			// The GrG split takes two light and two colour tolerances, one of each for the gray
			// plane and one of each for the green plane.
			TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrGMinMaxByteClearBitsSigned(aInput, 
				upperSettings.RGB_to_Grayscale_WeightForRedChannel, 
				upperSettings.RGB_to_Grayscale_WeightForGreenChannel, 
				upperSettings.RGB_to_Grayscale_WeightForBlueChannel, 
				aTempMin, aTempMax, 
				0,
				lightToleranceGray, lightToleranceG, colorToleranceGray, colorToleranceG);
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StopMeasure();
			}

			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation) == false) 
			{
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeErodeDilate.StartMeasure();
				}
				//Dilate opartion
				Parallel.Invoke(
				() => { DilateSignedByte(aTempMax.Gray, aOutputMax.Gray, dilateRadiusX, dilateRadiusY); },
				() => { DilateSignedByte(aTempMax.G, aOutputMax.G, dilateRadiusX, dilateRadiusY); },
				() => { ErodeSignedByte(aTempMin.Gray, aOutputMin.Gray, erodeRadiusX, erodeRadiusY); },
				() => { ErodeSignedByte(aTempMin.G, aOutputMin.G, erodeRadiusX, erodeRadiusY); });
				if (aTimeProfile != null)
				{
					aTimeProfile.TimeErodeDilate.StopMeasure();
				}
			}
		}

		/// <summary>
		/// Text-zone GrG builder; its tasks use stripe indices 0, 2, 4 and 6, the same ones the
		/// GrRGB variant gives its gray and green tasks, so each plane keeps its stripe row in both
		/// paths.
		/// </summary>
		public void ProfiledGrGCreateMinMaxSigned(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings, TimeProfileCreateMinMax aTimeProfile,
			Native.ExclusiveNativeBuffer aInput, Native.ExclusiveNativeBufferGrRGBTuple aOutputMin, Native.ExclusiveNativeBufferGrRGBTuple aOutputMax, Native.ExclusiveNativeBufferGrRGBTuple aTempMin, Native.ExclusiveNativeBufferGrRGBTuple aTempMax,
			double lightToleranceGray, double lightToleranceG, double colorToleranceGray, double colorToleranceG)
		{
			if (aOutputMax == null)
			{
				throw new ArgumentNullException("aOutputMax");
			}
			if (aOutputMin == null)
			{
				throw new ArgumentNullException("aOutputMin");
			}
			if (aTempMin == null)
			{
				throw new ArgumentNullException("aTempMin");
			}
			if (aTempMax == null)
			{
				throw new ArgumentNullException("aTempMax");
			}
			var upperSettings = repeatSettings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as TubeContracts.Configuration.IInspectionSettings;

			var textInspectionControl = Brilato.Core.TextInspection.TextInspectionControl.Instance;

			int dilateRadiusX = textInspectionControl.Settings.DilationSize;
			int dilateRadiusY = dilateRadiusX;
			int erodeRadiusX = textInspectionControl.Settings.ErosionSize;
			int erodeRadiusY = erodeRadiusX;
			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMin = aOutputMin;
			}
			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMax = aOutputMax;
			}
			//Split and Min-Max
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StartMeasure();
			}

			TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrGMinMaxByteClearBitsSigned(aInput,
				upperSettings.RGB_to_Grayscale_WeightForRedChannel,
				upperSettings.RGB_to_Grayscale_WeightForGreenChannel,
				upperSettings.RGB_to_Grayscale_WeightForBlueChannel,
				aTempMin, aTempMax,
				0,
				lightToleranceGray, lightToleranceG, colorToleranceGray, colorToleranceG);
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StopMeasure();
			}

			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation) == false)
			{
				var textZones = textInspectionControl.GetZones();

				//Dilate opartion
				if (dilateRadiusX == 0 && dilateRadiusY == 0)
				{
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextInspection.TextInspectionZone zone, ParallelLoopState state, long index)
					{
						var roi = zone.FeatureDetection.TextZoneDownsampled;
						aTempMax.CopyRectangle(aOutputMax, roi);
					});
				}

				if (erodeRadiusX == 0 && erodeRadiusY == 0)
				{
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextInspection.TextInspectionZone zone, ParallelLoopState state, long index)
					{
						var roi = zone.FeatureDetection.TextZoneDownsampled;
						aTempMin.CopyRectangle(aOutputMin, roi);
					});
				}

				if (aTimeProfile != null) aTimeProfile.TimeErodeDilateTextZones.StartMeasure();

				Parallel.ForEach(textZones, delegate (Brilato.Core.TextInspection.TextInspectionZone zone, ParallelLoopState state, long index)
				{
					Parallel.Invoke(
						() =>
						{
							DilateSignedByte(zone, aTempMax.Gray, aOutputMax.Gray, dilateRadiusX, dilateRadiusY, 0);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.G, aOutputMax.G, dilateRadiusX, dilateRadiusY, 2);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.Gray, aOutputMin.Gray, erodeRadiusX, erodeRadiusY, 4);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.G, aOutputMin.G, erodeRadiusX, erodeRadiusY, 6);
						}
					);

				});

				if (aTimeProfile != null)
				{
					aTimeProfile.TimeErodeDilateTextZones.StopMeasure();
				}
			}
		}

		/// <summary>
		/// Texture-zone GrG builder; when a radius is zero only the green and gray temp planes are
		/// handed to CopyToReferencePreprocessedSubsampledGray.
		/// </summary>
		public void ProfiledGrGCreateMinMaxSigned<TInstance>(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings, TInstance inspectionControlInstance, TimeProfileCreateMinMax aTimeProfile,
					Native.ExclusiveNativeBuffer aInput, Native.ExclusiveNativeBufferGrRGBTuple aOutputMin, Native.ExclusiveNativeBufferGrRGBTuple aOutputMax, Native.ExclusiveNativeBufferGrRGBTuple aTempMin, Native.ExclusiveNativeBufferGrRGBTuple aTempMax,
					double lightToleranceGray, double lightToleranceG, double colorToleranceGray, double colorToleranceG)
		{
			if (aOutputMax == null)
			{
				throw new ArgumentNullException("aOutputMax");
			}
			if (aOutputMin == null)
			{
				throw new ArgumentNullException("aOutputMin");
			}
			if (aTempMin == null)
			{
				throw new ArgumentNullException("aTempMin");
			}
			if (aTempMax == null)
			{
				throw new ArgumentNullException("aTempMax");
			}
			var upperSettings = repeatSettings[JalbeNix.ServiceRegistry.SettingsType.BasicInspectionSetting] as TubeContracts.Configuration.IInspectionSettings;

			var textureInspectionControl = Brilato.Core.TextureInspection.TextureInspectionControl.Instance;

			int dilateRadiusX = textureInspectionControl.Settings.DilationSize;
			int dilateRadiusY = dilateRadiusX;
			int erodeRadiusX = textureInspectionControl.Settings.ErosionSize;
			int erodeRadiusY = erodeRadiusX;
			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMin = aOutputMin;
			}
			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation))
			{
				aTempMax = aOutputMax;
			}
			//Split and Min-Max
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StartMeasure();
			}

			TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToGrGMinMaxByteClearBitsSigned(aInput,
				upperSettings.RGB_to_Grayscale_WeightForRedChannel,
				upperSettings.RGB_to_Grayscale_WeightForGreenChannel,
				upperSettings.RGB_to_Grayscale_WeightForBlueChannel,
				aTempMin, aTempMax,
				0,
				lightToleranceGray, lightToleranceG, colorToleranceGray, colorToleranceG);
			if (aTimeProfile != null)
			{
				aTimeProfile.TimeMinMax.StopMeasure();
			}

			if ((m_RegistrationSettings.DisableYSynchronisation && m_RegistrationSettings.DisableXSynchronisation) == false)
			{
				var textZones = textureInspectionControl.GetZones();

				//Dilate opartion
				if (dilateRadiusX == 0 && dilateRadiusY == 0)
				{
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextureInspection.TextureInspectionZone zone, ParallelLoopState state, long index)
					{
						var textureZoneDownsampled = zone.TextureInspection.TextureZoneDownsampled; 
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMax.G);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMax.Gray);
					});
				}

				if (erodeRadiusX == 0 && erodeRadiusY == 0)
				{
					Parallel.ForEach(textZones, delegate (Brilato.Core.TextureInspection.TextureInspectionZone zone, ParallelLoopState state, long index)
					{
						var textureZoneDownsampled = zone.TextureInspection.TextureZoneDownsampled; 
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMin.G);
						zone.TextureInspection.CopyToReferencePreprocessedSubsampledGray(aTempMin.Gray);
					});
				}

				if (aTimeProfile != null) aTimeProfile.TimeErodeDilateTextZones.StartMeasure();

				Parallel.ForEach(textZones, delegate (Brilato.Core.TextureInspection.TextureInspectionZone zone, ParallelLoopState state, long index)
				{
					Parallel.Invoke(
						() =>
						{
							DilateSignedByte(zone, aTempMax.Gray, aOutputMax.Gray, dilateRadiusX, dilateRadiusY, 0);
						},
						() =>
						{
							DilateSignedByte(zone, aTempMax.G, aOutputMax.G, dilateRadiusX, dilateRadiusY, 2);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.Gray, aOutputMin.Gray, erodeRadiusX, erodeRadiusY, 4);
						},
						() =>
						{
							ErodeSignedByte(zone, aTempMin.G, aOutputMin.G, erodeRadiusX, erodeRadiusY, 6);
						}
					);

				});

				if (aTimeProfile != null)
				{
					aTimeProfile.TimeErodeDilateTextZones.StopMeasure();
				}
			}
		}

	}
}
