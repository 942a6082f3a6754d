/*
 * Finds the offset of an icon between a reference image and a live image in two stages. A
 * full-resolution initial registration uses SAD or SSD; an optional SAD refinement on upsampled
 * images then adds a subpixel fraction. One shared instance holds both registration objects and
 * the choice of initial method, so that choice applies to every caller. The offset along the
 * measurement axis is returned in pixels and also stored, in millimeters, in the caller's
 * IconBasedMeasurementResult.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using ImagingCore;
using ImagingCore.Contracts;
using Brilato.Core.DistanceMonitoring;
using Brilato.Core.ImageProcessing;
using Native;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using Image = Brilato.Core.ImageProcessing.Image;
using TubeContracts.Inspection.Buffers;

namespace Brilato.Core.DistanceMonitoring
{
	public partial class IconBasedMeasurement
	{
		private static IconBasedMeasurement instance;
		private ImagingCore.Contracts.IRegistration currentInitialRegistration;
		/// <summary>
		/// Created on first access and reused afterwards.
		/// </summary>
		public static IconBasedMeasurement Instance => instance ?? (instance = new IconBasedMeasurement());
		private ImagingCore.Contracts.IRegistration registrationSAD = new SumOfAbsoluteDifferencesAvx2();
		private ImagingCore.Contracts.IRegistration registrationSSD = new SumOfSquaredDifferencesAvx2();
		private HardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Hardware] as HardwareSettings;
		private IconBasedMeasurement()
		{
			currentInitialRegistration = registrationSAD;
		}
		/// <summary>
		/// true selects SSD and false selects SAD for the initial registration; the constructor
		/// starts with SAD.
		/// </summary>
		public bool UseInitialRegistrationMethodSSD
		{
			get => currentInitialRegistration == registrationSSD;
			set => currentInitialRegistration = value ? registrationSSD : registrationSAD;
		}
		/// <summary>
		/// Returns the offset in full-resolution pixels, along Y for vertical zones and X
		/// otherwise. liveImage is addressed as a circular buffer through TopLine and
		/// CircularRowsMask. referenceUpsampled is only read here, so it must already hold the
		/// upsampled reference template.
		/// </summary>
		public double ProcessLiveRegistration(IExclusiveNativeBuffer referenceImage, IExclusiveNativeBuffer liveImage, Image referenceUpsampled, Image liveUpsampled, Rectangle roi, Size searchSize, Size upSampleSearchSize, int upsampleScaleX, int upsampleScaleY, bool isVertical, double minQuality, ref IconBasedMeasurementResult result)
		{
			long topLine = liveImage.TopLine;
			long rowMask = liveImage.CircularRowsMask;
			Size imageSize = new Size(referenceImage.ColumnsInUse, referenceImage.RowsInUse);

			Point coarseOffsetInPixel = new Point();
			Point registrationOffset = InitialRegistration(referenceImage.MemoryPtr, liveImage.MemoryPtr, imageSize, roi, searchSize, topLine, rowMask, out var quality);
			// The offset counts as OK while its city-block length stays below the summed search
			// sizes. For example, search 20x20 and offset (15,10) give 25 < 40.
			result.RegistrationOffsetOK = Math.Abs(registrationOffset.X) + Math.Abs(registrationOffset.Y) < searchSize.Width + searchSize.Height;
			result.RegistrationQuality = quality;
			result.RegistrationQualityOK = quality >= minQuality;

			// Refinement needs a scale above 1 and both checks passed. Otherwise
			// coarseOffsetInPixel stays (0,0) and the integer offset is returned.
			if ((upsampleScaleX > 1 || upsampleScaleY > 1) && result.RegistrationOffsetOK && result.RegistrationQualityOK)
			{
				// Upsample the reference template with the nominal ROI.
				// Do not upsample/shift to the actual ROI position since the search process needs a fixed but organized upsampled ReferenceTemplate.
				Point offsetReference = new Point(0, 0);
				Rectangle partnerRoi = new Rectangle(0, 0, 0, 0);

				// Upsample the live image taking the actual ROI position with maximum search range into account.
				partnerRoi = roi; // Partner Wf Location without search size
				partnerRoi.X += registrationOffset.X;
				partnerRoi.Y += registrationOffset.Y;

				// Prepare upsampling of live image
				int upsampleReferenceOffsetX;
				// Worked case: roi.X 100, offset 5, search width 3 and scale 4 give a window
				// starting at 102, with the template origin 12 upsampled pixels in. With
				// partnerRoi.X 2, the window start is clipped to 0 and the origin becomes 8.
				if (partnerRoi.X - upSampleSearchSize.Width >= 0)
				{
					upsampleReferenceOffsetX = partnerRoi.X - upSampleSearchSize.Width;
					offsetReference.X = upSampleSearchSize.Width * upsampleScaleX;
				}
				else
				{
					upsampleReferenceOffsetX = 0;
					offsetReference.X = partnerRoi.X * upsampleScaleX;
				}

				int upsampleReferenceOffsetY;
				if (partnerRoi.Y - upSampleSearchSize.Height >= 0)
				{
					upsampleReferenceOffsetY = partnerRoi.Y - upSampleSearchSize.Height;
					offsetReference.Y = upSampleSearchSize.Height * upsampleScaleY;
				}
				else
				{
					upsampleReferenceOffsetY = 0;
					offsetReference.Y = partnerRoi.Y * upsampleScaleY;
				}

				// Right edge of live image in the Mastz zone - to avoid out of range reference values
				int upsampleReferenceRight = Math.Min(liveImage.Width - 1, partnerRoi.X + partnerRoi.Width + upSampleSearchSize.Width - 1);

				// Bottom edge of live image in the master zone - to avoid out of range reference values
				int upsampleReferenceBottom = Math.Min(liveImage.Height - 1, partnerRoi.Y + partnerRoi.Height + upSampleSearchSize.Height - 1);

				int upsampleReferenceWidth = upsampleReferenceRight - upsampleReferenceOffsetX + 1;
				int upsampleReferenceHeight = upsampleReferenceBottom - upsampleReferenceOffsetY + 1;

				Rectangle referenceWf = new Rectangle(upsampleReferenceOffsetX, upsampleReferenceOffsetY, upsampleReferenceWidth, upsampleReferenceHeight);
				ProcessUpsampling(liveImage, referenceWf, new Size(upsampleScaleX, upsampleScaleY), liveUpsampled);
				BitmapData referenceBitmapData = referenceUpsampled.Lock();
				BitmapData liveBitmapData = liveUpsampled.Lock();
				// SAD searches plus or minus the scaled search size around offsetReference. The
				// quality it returns only replaces the local variable, so result keeps the quality
				// of the initial registration.
				registrationSAD.ProcessGray8(
							referenceBitmapData.Scan0, referenceBitmapData.Stride, new Size(referenceBitmapData.Width, referenceBitmapData.Height),
							new Rectangle(0, 0, referenceBitmapData.Width, referenceBitmapData.Height),
							liveBitmapData.Scan0, liveBitmapData.Stride, new Size(liveBitmapData.Width, liveBitmapData.Height),
							offsetReference, new Size(upSampleSearchSize.Width * upsampleScaleX, upSampleSearchSize.Height * upsampleScaleY), 0, -1, out coarseOffsetInPixel, out quality);
				liveUpsampled.Unlock(liveBitmapData);
				referenceUpsampled.Unlock(referenceBitmapData);
			}

			if (isVertical)
			{
				// Upsampled pixels divided by the scale give the fraction. For example, -3 at
				// scale 4 is -0.75, so an initial offset of 5 returns 4.25.
				double centroidOffsetInSubPixel = (double)coarseOffsetInPixel.Y / upsampleScaleY;
				SetIconBasedResult(ref result, roi, registrationOffset.Y, centroidOffsetInSubPixel, true);
				return registrationOffset.Y + centroidOffsetInSubPixel;
			}

			double centroidOffsetInSubPixelX = (double)coarseOffsetInPixel.X / upsampleScaleX;
			SetIconBasedResult(ref result, roi, registrationOffset.X, centroidOffsetInSubPixelX, false);
			return registrationOffset.X + centroidOffsetInSubPixelX;
		}

		public static void UpsamplingFromBuffer(IExclusiveNativeBuffer buffer, Rectangle roi, Image imageUpsampled, int scaleX, int scaleY)
		{
			// Do upsampling (bilinear interpolation)
			ProcessUpsampling(buffer, roi, new Size(scaleX, scaleY), imageUpsampled);
		}

		private void SetIconBasedResult(ref IconBasedMeasurementResult result, Rectangle roi, double registrationOffset, double centroidOffset, bool isVertical)
		{
			// Converts pixels to millimeters with the hardware camera resolution, not with a
			// resolution passed by the zone.
			double resolution = m_HardwareSettings.StripeCameraResolutionMM;
			result.InUse = true;
			result.Roi = roi;
			result.RegistrationOffsetInMillimeter = registrationOffset * resolution;
			result.UpsamplingOffsetInMillimeter = centroidOffset * resolution;
			result.TotalOffsetInMillimeter = (registrationOffset + centroidOffset) * resolution;
			result.IsVertical = isVertical;
		}
		/// <summary>
		/// Delegates to whichever method UseInitialRegistrationMethodSSD last selected.
		/// </summary>
		private Point InitialRegistration(IntPtr referenceImagePointer, IntPtr liveImagePointer, Size imageSize, Rectangle roi, Size searchSize, long topLine, long rowMask, out double quality)
		{
			currentInitialRegistration.Process(referenceImagePointer, liveImagePointer, imageSize, roi, searchSize, topLine, rowMask, out Point result, out quality);
			return result;
		}
	}
}
